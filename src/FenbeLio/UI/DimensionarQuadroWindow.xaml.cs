/*
 * Modal options dialog for sizing a board. The constructor fills the method list with every value
 * of MetodoInstalacaoNBR and preselects B1. Once OK sets DialogResult, the caller reads the method
 * and the flags below, and each flag is true only while its box is checked.
 */
using System;
using System.Windows;
using FenbeLio.Core;

namespace FenbeLio.UI
{
    /// <summary>
    /// Options of Dimensionar Quadro: the installation method and which updates run.
    /// </summary>
    public partial class DimensionarQuadroWindow : Window
    {
        /// <summary>
        /// The cast needs a selected item, and the constructor's choice of B1 supplies one.
        /// </summary>
        public MetodoInstalacaoNBR MetodoInstalacao => (MetodoInstalacaoNBR)CmbMetodo.SelectedItem;
        public bool AtualizarMetodo => ChkMetodo.IsChecked == true;
        public bool AtualizarAgrupados => ChkAgrupados.IsChecked == true;
        public bool AtualizarFct => ChkFct.IsChecked == true;
        public bool AtualizarDisjuntor => ChkDisjuntor.IsChecked == true;
        public bool AtualizarSecao => ChkSecao.IsChecked == true;
        public bool AtualizarL => ChkL.IsChecked == true;
        public bool AdicionarReservas => ChkReservas.IsChecked == true;
        public bool BalancearFases => ChkBalancear.IsChecked == true;

        public DimensionarQuadroWindow()
        {
            InitializeComponent();
            CmbMetodo.ItemsSource = Enum.GetValues(typeof(MetodoInstalacaoNBR));
            CmbMetodo.SelectedItem = MetodoInstalacaoNBR.B1;
        }

        private void OnOkClick(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
