/*
 * Lists the given electrical circuits, each starting with a DR flag read from its Tem_DR
 * parameter, and lets the user tick circuits for individual protection or drag them into numbered
 * groups that share one device. The same CircuitoItem instances move between the individual list
 * and the groups' Circuitos collections, and RemoverDeOndeEstiver runs before each drop so an item
 * sits in at most one of them. Moving an item into a group clears TemDR and disables its checkbox.
 * Moving it back, or deleting its group, re-enables the checkbox. OnOk copies the ticked
 * individual IDs and the non-empty groups into the public result properties, but only after at
 * least one diagram type is chosen.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FenbeLio.UI
{
    /// <summary>
    /// Janela "Criar Unifilar" — Circuitos com DR.
    /// Layout 2 colunas: esquerda = Individuais (drag & drop), direita = Grupos (+ Novo Grupo).
    /// Retorna: CircuitosComDR + GruposDR (lista de listas de IDs).
    /// </summary>
    public partial class UnifilarCircuitosDRWindow : Window
    {
        /// <summary>
        /// Item individual de circuito (marcável no "Tem DR?").
        /// </summary>
        public class CircuitoItem : INotifyPropertyChanged
        {
            public ElementId Id { get; set; }
            public string Numero { get; set; }
            public string Nome { get; set; }

            private bool _temDR;
            /// <summary>
            /// Raises PropertyChanged so the bound checkbox follows changes made in code by
            /// OnSelectAll, OnClearAll and OnDropGrupo.
            /// </summary>
            public bool TemDR
            {
                get => _temDR;
                set { _temDR = value; OnChanged(nameof(TemDR)); }
            }

            // Circuito pode ser usado como "individual" (tem_DR) ou apenas em grupo.
            // Ao mover para um grupo, PodeIndividual = false e TemDR forçado false.
            private bool _podeIndividual = true;
            /// <summary>
            /// Bound to the checkbox's IsEnabled in the individual list template, and checked by
            /// OnSelectAll before it ticks an item.
            /// </summary>
            public bool PodeIndividual
            {
                get => _podeIndividual;
                set { _podeIndividual = value; OnChanged(nameof(PodeIndividual)); }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void OnChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        /// <summary>
        /// Item de grupo de circuitos para DR comum.
        /// Titulo editável; Circuitos é um ObservableCollection de CircuitoItem.
        /// </summary>
        public class GrupoItem : INotifyPropertyChanged
        {
            /// <summary>
            /// Does not notify on its own, so any change must be followed by NotifyTitulo, as
            /// RenumerarGrupos does.
            /// </summary>
            public string Titulo { get; set; }
            public ObservableCollection<CircuitoItem> Circuitos { get; } = new ObservableCollection<CircuitoItem>();

            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyTitulo() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Titulo)));
        }

        /// <summary>
        /// The result properties are filled only by OnOk. After a cancel they keep these initial
        /// empty values.
        /// </summary>
        public bool GerarUnifilar { get; private set; }
        public bool GerarMultifilar { get; private set; }
        public HashSet<ElementId> CircuitosComDR { get; private set; } = new HashSet<ElementId>();
        public List<List<ElementId>> GruposDR { get; private set; } = new List<List<ElementId>>();

        /// <summary>
        /// Every circuit starts here. Items are moved by reference, never copied, so a group list
        /// and this list never hold two objects for one circuit.
        /// </summary>
        private readonly ObservableCollection<CircuitoItem> _individuais = new ObservableCollection<CircuitoItem>();
        private readonly ObservableCollection<GrupoItem> _grupos = new ObservableCollection<GrupoItem>();

        public UnifilarCircuitosDRWindow(IEnumerable<ElectricalSystem> circuitos)
        {
            InitializeComponent();

            foreach (var c in circuitos)
            {
                _individuais.Add(new CircuitoItem
                {
                    Id = c.Id,
                    Numero = c.CircuitNumber,
                    Nome = c.LoadName ?? c.Name,
                    TemDR = LerTemDRInicial(c)
                });
            }

            ListIndividuais.ItemsSource = _individuais;
            ListGrupos.ItemsSource = _grupos;
        }

        /// <summary>
        /// Lê o parâmetro Tem_DR (Yes/No ou 0/1) do circuito existente.
        /// Se não existe, retorna false (usuário decide).
        /// </summary>
        private static bool LerTemDRInicial(ElectricalSystem sistema)
        {
            var p = sistema.LookupParameter("Tem_DR");
            // Yes/No parameters are stored as integers, so a missing or non-integer parameter
            // reads as false and only the value 1 reads as true.
            if (p == null || p.StorageType != StorageType.Integer) return false;
            return p.AsInteger() == 1;
        }

        // ---------------- Individuais: Select All / Clear ----------------
        private void OnSelectAll(object sender, RoutedEventArgs e)
        {
            foreach (var v in _individuais) if (v.PodeIndividual) v.TemDR = true;
        }
        private void OnClearAll(object sender, RoutedEventArgs e)
        {
            foreach (var v in _individuais) v.TemDR = false;
        }

        // ---------------- Grupos ----------------
        private void OnNovoGrupo(object sender, RoutedEventArgs e)
        {
            // The title uses the current count. For example, with groups 1 and 2 present the new
            // one is "Grupo 3"; renumbering after deletes keeps that sequence gap-free.
            _grupos.Add(new GrupoItem { Titulo = $"Grupo {_grupos.Count + 1}" });
        }
        private void OnExcluirGrupo(object sender, RoutedEventArgs e)
        {
            // The delete button's Tag is bound to its GrupoItem in the template.
            if (!(sender is Button btn) || !(btn.Tag is GrupoItem g)) return;
            foreach (var ci in g.Circuitos.ToList())
            {
                // Returned circuits get their checkbox back, but TemDR stays false from the group
                // drop, so the user must tick it again.
                ci.PodeIndividual = true;
                if (!_individuais.Contains(ci))
                    _individuais.Add(ci);
            }
            _grupos.Remove(g);
            // Example: deleting "Grupo 2" of three relabels the old third group as "Grupo 2".
            RenumerarGrupos();
        }
        private void RenumerarGrupos()
        {
            for (int i = 0; i < _grupos.Count; i++)
            {
                _grupos[i].Titulo = $"Grupo {i + 1}";
                // Needed because Titulo has no change notification of its own.
                _grupos[i].NotifyTitulo();
            }
        }

        // ---------------- Drag & Drop ----------------
        private System.Windows.Point _dragStart;
        private CircuitoItem _dragItem;

        private void OnItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The press position is kept as the origin for the drag-distance check in
            // OnItemMouseMove.
            _dragStart = e.GetPosition(null);
            _dragItem = null;
            if (sender is ListBox lb)
            {
                var hit = e.OriginalSource as DependencyObject;
                // Walks up from the clicked visual to its ListBoxItem. A click on empty list space
                // leaves _dragItem null, so no drag can start.
                while (hit != null && !(hit is ListBoxItem))
                    hit = VisualTreeHelper.GetParent(hit);
                if (hit is ListBoxItem lbi && lbi.DataContext is CircuitoItem ci)
                    _dragItem = ci;
            }
        }
        private void OnItemMouseMove(object sender, MouseEventArgs e)
        {
            // The drag starts once the pointer passes the system threshold on either axis. With
            // 4-pixel minimums, a move of 2 across and 5 down starts it, because the return needs
            // both axes under their limit.
            if (e.LeftButton != MouseButtonState.Pressed || _dragItem == null) return;
            var pos = e.GetPosition(null);
            if (Math.Abs(pos.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(pos.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // DoDragDrop returns only after the drop ends. Clearing _dragItem then means a fresh
            // press is needed before the next drag.
            DragDrop.DoDragDrop(sender as DependencyObject, _dragItem, DragDropEffects.Move);
            _dragItem = null;
        }

        private void OnListDragOver(object sender, DragEventArgs e)
        {
            // Only payloads carrying a CircuitoItem are accepted by either list type.
            e.Effects = e.Data.GetDataPresent(typeof(CircuitoItem)) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnDropIndividuais(object sender, DragEventArgs e)
        {
            if (!(e.Data.GetData(typeof(CircuitoItem)) is CircuitoItem ci)) return;
            // Removing first prevents duplicates. Dropping an item onto its own list moves it to
            // the end.
            RemoverDeOndeEstiver(ci);
            ci.PodeIndividual = true;
            if (!_individuais.Contains(ci)) _individuais.Add(ci);
        }

        private void OnDropGrupo(object sender, DragEventArgs e)
        {
            if (!(e.Data.GetData(typeof(CircuitoItem)) is CircuitoItem ci)) return;
            // Each group's ListBox carries its GrupoItem in Tag, bound in the template.
            if (!(sender is ListBox lb) || !(lb.Tag is GrupoItem g)) return;
            RemoverDeOndeEstiver(ci);
            // Circuitos em grupo de DR comum NÃO podem ser marcados com DR individual
            ci.TemDR = false;
            ci.PodeIndividual = false;
            g.Circuitos.Add(ci);
        }

        private void RemoverDeOndeEstiver(CircuitoItem ci)
        {
            _individuais.Remove(ci);
            // Remove returns false without error for collections that lack the item, so scanning
            // every group is harmless.
            foreach (var g in _grupos) g.Circuitos.Remove(ci);
        }

        // ---------------- OK / Cancel ----------------
        private void OnOk(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so comparing with true treats the indeterminate state as
            // unchecked.
            bool unifilar = ChkUnifilar.IsChecked == true;
            bool multifilar = ChkMultifilar.IsChecked == true;
            if (!unifilar && !multifilar)
            {
                MessageBox.Show(this, "Selecione ao menos um diagrama (Unifilar ou Multifilar) para gerar.",
                    "Criar Diagrama", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            GerarUnifilar = unifilar;
            GerarMultifilar = multifilar;
            // Only the individual list is read, so grouped circuits never appear here even if they
            // were ticked before being moved.
            CircuitosComDR = new HashSet<ElementId>(_individuais.Where(i => i.TemDR).Select(i => i.Id));
            GruposDR = _grupos
                .Select(g => g.Circuitos.Select(c => c.Id).ToList())
                .Where(l => l.Count > 0)
                .ToList();
            // Setting DialogResult closes a window opened with ShowDialog and becomes its return
            // value.
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
