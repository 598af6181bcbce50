using System.Windows;
using Autodesk.Revit.UI;

namespace FenbeLio.UI
{
    /// <summary>
    /// Modeless window of the "select in the view" mode: each click raises the external event that
    /// runs CriarCotasHandler, which reports back through SetStatus.
    /// </summary>
    public partial class CriarCotasSelecaoWindow : Window
    {
        private readonly ExternalEvent _exEvent;

        public CriarCotasSelecaoWindow(ExternalEvent exEvent)
        {
            InitializeComponent();
            _exEvent = exEvent;
        }

        /// <summary>
        /// Callable from the Revit API thread; the text is set on the window's own thread.
        /// </summary>
        public void SetStatus(string text) => Dispatcher.Invoke(() => TxtStatus.Text = text);

        private void OnSelecionarClick(object sender, RoutedEventArgs e) => _exEvent.Raise();
    }
}
