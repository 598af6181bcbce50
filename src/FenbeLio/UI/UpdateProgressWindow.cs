/*
 * Borderless, topmost progress overlay that cancels every close request until its own Close sets a
 * flag and then closes. SetProgress runs its updates through the Dispatcher.
 */
using System.Windows;

namespace FenbeLio.UI
{
    /// <summary>
    /// Overlay sem decorações para mostrar progresso durante a atualização.
    /// Fecha só quando o código chamar Close() explicitamente.
    /// </summary>
    public partial class UpdateProgressWindow : Window
    {
        private bool _allowClose;

        public UpdateProgressWindow()
        {
            InitializeComponent();
            Closing += OnClosing;
        }

        /// <summary>Atualiza a barra e o texto percentual.</summary>
        public void SetProgress(int pct)
        {
            // Usa o Dispatcher para poder ser chamado de qualquer thread.
            Dispatcher.Invoke(() =>
            {
                // The value is not clamped here. The ProgressBar limits the bar to 0–100, but the
                // text shows the raw number, so 120 gives a full bar and "120%".
                Bar.Value = pct;
                PercentText.Text = pct + "%";
            });
        }

        /// <summary>Fecha esta janela, liberando o bloqueio de fechamento.</summary>
        public new void Close()
        {
            // Close is hidden with new rather than overridden, so a call made through a Window
            // reference skips this flag and gets cancelled.
            _allowClose = true;
            base.Close();
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Bloqueia fechamento por ALT+F4 / X enquanto _allowClose está false.
            if (!_allowClose)
                e.Cancel = true;
        }
    }
}
