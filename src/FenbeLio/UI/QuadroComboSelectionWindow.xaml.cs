using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace FenbeLio.UI
{
    public partial class QuadroComboSelectionWindow : Window
    {
        public ElementId SelectedQuadroId { get; private set; }
        public Action<ElementId> QuadroSelecionadoCallback { get; set; }

        /// <summary>
        /// Asks for one of the project's boards under the given title; null when the project has
        /// none, which it says, or when the user cancels.
        /// </summary>
        public static FamilyInstance EscolherQuadro(Document doc, string titulo)
        {
            var quadros = CircuitExport.FamilyInstanceQuery.CollectFamilyInstances(doc);
            if (quadros.Count == 0)
            {
                Autodesk.Revit.UI.TaskDialog.Show(titulo, "Nenhum Quadro de Distribuição (Electrical Equipment) encontrado no projeto.");
                return null;
            }
            var selecao = new QuadroComboSelectionWindow(quadros, titulo);
            return selecao.ShowDialog() == true ? doc.GetElement(selecao.SelectedQuadroId) as FamilyInstance : null;
        }

        public QuadroComboSelectionWindow(IEnumerable<FamilyInstance> quadros, string titulo = null, bool incluirTodos = false, ElementId quadroPreSelecionado = null)
        {
            InitializeComponent();

            if (!string.IsNullOrWhiteSpace(titulo))
            {
                this.Title = titulo;
            }

            var items = new List<QuadroItem>();
            if (incluirTodos)
            {
                items.Add(new QuadroItem { Id = null, DisplayName = "Todos os quadros" });
            }
            if (quadros != null)
            {
                items.AddRange(quadros.Select(q => new QuadroItem { Id = q.Id, DisplayName = q.Name }));
            }

            // The first item is selected by default, and the pre-selection below replaces it only
            // if a matching Id is found.
            CmbQuadro.ItemsSource = items;
            if (items.Count > 0)
            {
                CmbQuadro.SelectedIndex = 0;
            }

            if (quadroPreSelecionado != null)
            {
                var preSelecionado = items.FirstOrDefault(it => it.Id == quadroPreSelecionado);
                if (preSelecionado != null)
                {
                    CmbQuadro.SelectedItem = preSelecionado;
                }
            }

            // Chamar o callback sempre que o usuário escolher um quadro (destaque/zoom)
            CmbQuadro.SelectionChanged += (s, e) =>
            {
                // The "all" entry is skipped, and exceptions from the callback are swallowed so a
                // failing highlight cannot break the selection.
                if (CmbQuadro.SelectedItem is QuadroItem item && item.Id != null)
                {
                    try { QuadroSelecionadoCallback?.Invoke(item.Id); } catch { }
                }
            };
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // With an empty list nothing is selected, so OK ends the dialog as false.
            if (CmbQuadro.SelectedItem is QuadroItem item)
            {
                SelectedQuadroId = item.Id;
                this.DialogResult = true;
            }
            else
            {
                this.DialogResult = false;
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private class QuadroItem
        {
            public ElementId Id { get; set; }
            public string DisplayName { get; set; }
        }
    }
}
