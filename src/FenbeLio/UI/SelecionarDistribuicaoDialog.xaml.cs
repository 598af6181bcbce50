/*
 * Asks which distribution system to apply to a panel that has none, lists the given systems by
 * name, and exposes the chosen Id through SelectedId once Aplicar returns true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace FenbeLio.UI
{
    public partial class SelecionarDistribuicaoDialog : Window
    {
        public ElementId SelectedId { get; private set; }

        public SelecionarDistribuicaoDialog(string nomeQuadro, IEnumerable<DistributionSysType> sistemas)
        {
            InitializeComponent();
            TxtAviso.Text = $"O quadro \"{nomeQuadro}\" ainda não possui um Sistema de Distribuição — necessário para criar circuitos. Selecione abaixo para aplicar ao quadro.";
            // The first system starts selected; with no systems given, nothing is selected and
            // Aplicar closes the dialog as false.
            var itens = sistemas.Select(s => new Item { Id = s.Id, Nome = s.Name }).ToList();
            CmbDistribuicao.ItemsSource = itens;
            if (itens.Count > 0) CmbDistribuicao.SelectedIndex = 0;
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            if (!(CmbDistribuicao.SelectedItem is Item item))
            {
                DialogResult = false;
                return;
            }
            SelectedId = item.Id;
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

        private class Item
        {
            public ElementId Id { get; set; }
            public string Nome { get; set; }
            /// <summary>
            /// The combo box has no DisplayMemberPath, so it shows each item through this override.
            /// </summary>
            public override string ToString() => Nome;
        }
    }
}
