/*
 * Edits and saves the add-in's project settings: ceiling height, floor offset, and, for each of
 * five slots (outlets, switches, lights, wiring annotation and the switch element), either the
 * bundled defaults or a chosen family and type. The constructor builds a catalog of the family
 * types loaded in the Revit document, grouped by category. It then fills each slot's two combo
 * boxes from the saved configuration and marks saved names the document no longer has. While
 * _carregando is true, the checkbox and selection handlers do nothing, so loading can set controls
 * freely. OK validates both numbers and every slot before writing anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using CircuitExport;
using App.Electrical;

namespace FenbeLio.UI
{
    /// <summary>
    /// Janela de configurações do BrasaVo.
    /// </summary>
    public partial class ProjectSettingsWindow : Window
    {
        /// <summary>
        /// Active document. It is null when the window opens without a project; the catalog then
        /// stays empty and every document-dependent control is disabled.
        /// </summary>
        private readonly Document _doc;

        // Padrões oficiais do BrasaVo.
        private const string TagLuminariaFamiliaPadrao = "TAG Luminárias_NB_Tools";
        private const string TagLuminariaTetoPadrao = "TAG de Luminária no Teto (Pot. Aparente)";
        private const string TagLuminariaArandelaPadrao = "TAG de Luminária na Parede (Pot. Aparente)";

        // Marcador de indisponibilidade. Vale o mesmo para a família e para o tipo: o nome é
        // preservado (ver o que estava configurado) e o sufixo deixa claro que hoje não há nada
        // a inserir naquele slot.
        const string SufixoAusente = "  (não encontrada no projeto)";

        /// <summary>
        /// Chains to the document constructor with null, which gives the no-project state described
        /// above.
        /// </summary>
        public ProjectSettingsWindow() : this(null) { }

        public ProjectSettingsWindow(Document doc)
        {
            _doc = doc;
            InitializeComponent();

            // Without a document there is nothing to list or modify. The annotation and element
            // panels are disabled with their warnings shown, and the load and reset buttons are
            // disabled too.
            if (_doc == null)
            {
                BtnCarregarFamilias.IsEnabled = false;
                BtnResetarSimplificacao.IsEnabled = false;
                PainelAnotacoes.IsEnabled = false;
                TxtAnotacoesAviso.Visibility = Visibility.Visible;
                PainelElementos.IsEnabled = false;
                TxtElementosAviso.Visibility = Visibility.Visible;
            }

            // Carrega o valor salvo na aba principal.
            TxtAlturaForro.Text = ProjectOrigin.BaseXMeters().ToString("F3", CultureInfo.InvariantCulture);
            // F3 with the invariant culture writes, for example, 2.8 as "2.800". That is the same
            // dot-decimal form that OnOkClick parses back.
            TxtAlturaPiso.Text = ProjectOrigin.BaseYMeters().ToString("F3", CultureInfo.InvariantCulture);

            // Aberto fora do Revit, _doc é null e o catálogo fica vazio — mostrar slots
            // habilitados aí ofereceria uma lista sem nada para escolher.
            CarregarFamiliasDeAnotacao();

            // Aba de anotações: lê o config e preenche os slots.
            CarregarAbaAnotacoes();
            // Both tabs must run after the catalog is built, because PreencherSlot reads it
            // through TagsDoSlot. Their IsChecked and SelectedItem assignments raise handlers that
            // _carregando still mutes.
            CarregarAbaElementos();

            // Handlers come alive only now. The grids are enabled once here, since the Checked
            // events raised while loading were ignored.
            _carregando = false;
            AtualizarHabilitacao();

            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            TxtVersao.Text = $"BrasaVo Tools v{version.Major}.{version.Minor}.{version.Build}";
        }

        // Catálogo "Categoria -> Família -> [Tipo]" montado a partir das FamilySymbols
        // carregadas no projeto, filtrado pelas categorias que cada slot consegue aceitar.
        readonly Dictionary<BuiltInCategory, Dictionary<string, List<string>>> _tagsPorCategoria
            = new Dictionary<BuiltInCategory, Dictionary<string, List<string>>>();

        /// <summary>
        /// Multi-category tags belong to all three tag slots, so a family of that category shows up
        /// in the outlet, switch and light lists alike.
        /// </summary>
        static readonly BuiltInCategory[] CatsTomadas = { BuiltInCategory.OST_ElectricalFixtureTags, BuiltInCategory.OST_MultiCategoryTags };
        static readonly BuiltInCategory[] CatsInterruptores = { BuiltInCategory.OST_LightingDeviceTags, BuiltInCategory.OST_MultiCategoryTags };
        static readonly BuiltInCategory[] CatsLuminarias = { BuiltInCategory.OST_LightingFixtureTags, BuiltInCategory.OST_MultiCategoryTags };
        // Fiação: anotação genérica espalhada pelos eletrodutos.
        static readonly BuiltInCategory[] CatsFiacao = { BuiltInCategory.OST_GenericAnnotation };
        // Interruptor que o Posicionar Luminárias insere junto com as luminárias.
        static readonly BuiltInCategory[] CatsElInterruptores = { BuiltInCategory.OST_LightingDevices };

        /// <summary>
        /// Fills _tagsPorCategoria once per window. It gathers the category values of all five slot
        /// arrays into a set, keeps only the FamilySymbols whose category is in that set, and files
        /// each symbol name under its category, then its family. The shared MultiCategoryTags value
        /// collapses to one entry in the set.
        /// </summary>
        void CarregarFamiliasDeAnotacao()
        {
            if (_doc == null) return;
            try
            {
                var interesse = new HashSet<long>();
                foreach (var grupo in new[] { CatsTomadas, CatsInterruptores, CatsLuminarias, CatsFiacao, CatsElInterruptores })
                    foreach (var c in grupo)
                        interesse.Add((long)c);

                // Categories are compared by numeric value against the BuiltInCategory values cast
                // to long. Casting that same value back to BuiltInCategory therefore gives the
                // catalog key.
                var symbols = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                    .Where(s => s.Family != null && s.Category != null && interesse.Contains(CategoryIds.GetIdValue(s.Category.Id)));
                foreach (var symbol in symbols)
                {
                    var familia = symbol.Family.Name;
                    if (string.IsNullOrWhiteSpace(familia)) continue;
                    var cat = (BuiltInCategory)CategoryIds.GetIdValue(symbol.Category.Id);

                    if (!_tagsPorCategoria.TryGetValue(cat, out var porFamilia))
                    {
                        // Family names are case-insensitive keys, so "Tag A" and "TAG A" within
                        // one category share a single entry. Symbol names are deduplicated the
                        // same way just below.
                        porFamilia = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                        _tagsPorCategoria[cat] = porFamilia;
                    }
                    if (!porFamilia.TryGetValue(familia, out var tipos))
                    {
                        tipos = new List<string>();
                        porFamilia[familia] = tipos;
                    }
                    if (!tipos.Contains(symbol.Name, StringComparer.OrdinalIgnoreCase))
                        tipos.Add(symbol.Name);
                }
                // Type lists are sorted per category using the current culture. Family names are
                // sorted later, when a slot lists them.
                foreach (var porFamilia in _tagsPorCategoria.Values)
                    foreach (var tipos in porFamilia.Values)
                        tipos.Sort(StringComparer.CurrentCultureIgnoreCase);
            }
            catch { }
        }

        // "Lista só famílias de: Categoria A, Categoria B." — explícito sobre o porquê de cada
        // lista e impede o usuário de tentar escolher, por exemplo, TAG como tomada.
        string NomeCategorias(BuiltInCategory[] categorias)
        {
            // Resolves each category's display name from the document and skips lookups that fail
            // or return nothing. If no name resolves at all, as without a document, the hint's
            // second line is an empty string.
            var nomes = new List<string>();
            foreach (var c in categorias)
            {
                string nome = null;
                try { nome = _doc != null ? Category.GetCategory(_doc, c)?.Name : null; } catch { }
                if (!string.IsNullOrWhiteSpace(nome)) nomes.Add(nome);
            }
            return nomes.Count == 0 ? "" : "Lista só famílias de: " + string.Join(", ", nomes) + ".";
        }

        // Itens do catálogo vistos nas categorias deste slot: família -> tipos. Duas categorias
        // no mesmo slot compartilhando nome de família tendo tipos diferentes em cada uma eh
        // um cenario plausivel; unir resolve sem misturar as entradas.
        Dictionary<string, List<string>> TagsDoSlot(BuiltInCategory[] categorias)
        {
            // Merges the slot's categories into one family-to-types map. Example:
            // electrical-fixture tags hold "X" with [A, B] and multi-category tags hold "x" with
            // [b, C]. The result is "X" with [A, B, C], keeping the first key's casing and
            // skipping "b". Merged lists are not re-sorted, and every list is new, so callers can
            // change it without touching the catalog.
            var resultado = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in categorias)
            {
                if (_tagsPorCategoria.TryGetValue(c, out var porFamilia))
                {
                    foreach (var kv in porFamilia)
                    {
                        if (!resultado.TryGetValue(kv.Key, out var tipos))
                        {
                            tipos = new List<string>();
                            resultado[kv.Key] = tipos;
                        }
                        foreach (var t in kv.Value)
                            if (!tipos.Contains(t, StringComparer.OrdinalIgnoreCase)) tipos.Add(t);
                    }
                }
            }
            return resultado;
        }

        void CarregarAbaAnotacoes()
        {
            var cfg = TagFamilyStore.Current();

            TxtTomadasPadrao.Text = $"Padrão: \"Anotação Dispositivos Elétricos_NB_Tools\" / \"Nº do Circuito\" (100 VA) e \"Anotação Tomadas NB_Tools\" / \"Anotação Circuito + VA + Comentário\" (demais). Uma família própria substitui os dois casos.\n{NomeCategorias(CatsTomadas)}";
            TxtInterruptoresPadrao.Text = $"Padrão: \"Dispositivos de Iluminação_RaldeVan_Tools\" / \"ID da Chave (comando)\".\n{NomeCategorias(CatsInterruptores)}";
            TxtLuminariasPadrao.Text = $"Padrão: \"TAG Luminárias_NB_Tools\" / \"TAG de Luminária no Teto (Pot. Aparente)\" (teto) e \"TAG de Luminária na Parede (Pot. Aparente)\" (arandela). Uma família própria substitui os dois casos.\n{NomeCategorias(CatsLuminarias)}";

            PreencherSlot(ChkTomadasPadrao, CmbTomadasFamilia, CmbTomadasTipo, cfg.Primary, CatsTomadas);
            PreencherSlot(ChkInterruptoresPadrao, CmbInterruptoresFamilia, CmbInterruptoresTipo, cfg.Secondary, CatsInterruptores);

            TxtFiacaoPadrao.Text = $"Padrão: \"Fiação Geral_NB_Tools\" / \"Fiação Geral_NB_Tools\". É a anotação que o \"Documentar Fiação\" espalha pelos eletrodutos, em planta, corte e 3D.\n{NomeCategorias(CatsFiacao)}";
            PreencherSlot(ChkLuminariasPadrao, CmbLuminariasFamilia, CmbLuminariasTipo, cfg.Tertiary, CatsLuminarias);
            PreencherSlot(ChkFiacaoPadrao, CmbFiacaoFamilia, CmbFiacaoTipo, cfg.Quaternary, CatsFiacao);
        }

        void PreencherSlot(CheckBox chk, ComboBox cmbFamilia, ComboBox cmbTipo,
            FamilyReference slot, BuiltInCategory[] categorias)
        {
            // The categories are stored on the family combo's Tag. The selection handlers pass
            // only the combos, so PreencherTipos reads them from there to rebuild the same slot
            // catalog.
            cmbFamilia.Tag = categorias;

            var catalogo = TagsDoSlot(categorias);
            var itens = catalogo.Keys.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();

            // A null slot, or one whose HasName returns false, means "use the defaults". The
            // checkbox then starts checked and neither combo gets a selection.
            bool usaPadrao = slot == null || !slot.HasName();
            chk.IsChecked = usaPadrao;
            // Valor salvo sumiu do projeto atual: mantém o nome (é o que estava
            // configurado) e o item se marca de forma explícita como indisponível, no lugar de
            // cair na 1ª TAG/tipo como se isso fosse a preferência do usuário.
            if (!usaPadrao && !catalogo.ContainsKey(slot.Name)) itens.Insert(0, slot.Name + "  (não encontrada no projeto)");
            cmbFamilia.ItemsSource = itens;
            if (!usaPadrao)
            {
                // Matching uses the stripped name, case-insensitively, so it finds both a listed
                // family and the marked missing item.
                cmbFamilia.SelectedItem = itens.FirstOrDefault(f => string.Equals(NomeSemSufixo(f), slot.Name, StringComparison.OrdinalIgnoreCase));
                // Passing the saved type keeps it selected, or marked missing, instead of the
                // auto-pick used after a user changes family.
                PreencherTipos(cmbFamilia, cmbTipo, slot.Code);
            }
        }

        void PreencherTipos(ComboBox cmbFamilia, ComboBox cmbTipo, string tipoSelecionado)
        {
            if (cmbTipo == null) return;
            // Falls back to no categories, which yields an empty catalog and so an empty type
            // list.
            var categorias = cmbFamilia.Tag as BuiltInCategory[] ?? new BuiltInCategory[0];
            var catalogo = TagsDoSlot(categorias);
            var familia = NomeSemSufixo(cmbFamilia.SelectedItem as string);
            // An empty family name, or one not in the catalog (including a marked missing family
            // after stripping), gives an empty type list.
            List<string> tipos = !string.IsNullOrEmpty(familia) && catalogo.TryGetValue(familia, out var t)
                ? new List<string>(t) : new List<string>();

            // A saved type the family does not have goes to the top with the same missing marker,
            // mirroring how families are handled.
            if (!string.IsNullOrWhiteSpace(tipoSelecionado) && !tipos.Contains(tipoSelecionado, StringComparer.OrdinalIgnoreCase))
                tipos.Insert(0, tipoSelecionado + SufixoAusente);

            cmbTipo.ItemsSource = tipos;
            // A saved type is reselected by its stripped name. After a user changes family (null
            // here), only a single-type family is auto-selected. Otherwise the type stays empty
            // and LerSlot will ask for one.
            if (!string.IsNullOrWhiteSpace(tipoSelecionado))
                cmbTipo.SelectedItem = tipos.FirstOrDefault(x => string.Equals(NomeSemSufixo(x), tipoSelecionado, StringComparison.OrdinalIgnoreCase));
            else if (tipos.Count == 1)
                cmbTipo.SelectedIndex = 0;
        }

        // Itens de família/tipo podem carregar um marcador de "não encontrado no projeto"
        // (SufixoAusente). Estes helpers traduzem um item de volta no nome real para comparar/gravar.
        static string NomeSemSufixo(string item)
        {
            // Returns null for null or empty input. Otherwise it returns the text before the first
            // marker; for example, "Bar  (não encontrada no projeto)" becomes "Bar". Text without
            // a marker comes back unchanged.
            if (string.IsNullOrEmpty(item)) return null;
            int i = item.IndexOf(SufixoAusente, StringComparison.Ordinal);
            return i < 0 ? item : item.Substring(0, i);
        }

        /// <summary>
        /// Ignored during loading; the constructor calls AtualizarHabilitacao once afterwards
        /// instead.
        /// </summary>
        void OnPadraoChanged(object sender, RoutedEventArgs e) { if (!_carregando) AtualizarHabilitacao(); }

        void AtualizarHabilitacao()
        {
            // A grid is disabled only when its default box is exactly checked. An unchecked or
            // indeterminate box allows a custom choice.
            GridTomadas.IsEnabled = ChkTomadasPadrao.IsChecked != true;
            GridInterruptores.IsEnabled = ChkInterruptoresPadrao.IsChecked != true;
            GridLuminarias.IsEnabled = ChkLuminariasPadrao.IsChecked != true;
            GridFiacao.IsEnabled = ChkFiacaoPadrao.IsChecked != true;
            GridElInterruptores.IsEnabled = ChkElInterruptoresPadrao.IsChecked != true;
        }

        /// <summary>
        /// A family change rebuilds the type list with no preselection. It is muted while loading,
        /// because PreencherSlot fills the types itself with the saved type selected.
        /// </summary>
        void OnFamiliaTomadasChanged(object sender, SelectionChangedEventArgs e) { if (!_carregando) PreencherTipos(CmbTomadasFamilia, CmbTomadasTipo, null); }
        void OnFamiliaInterruptoresChanged(object sender, SelectionChangedEventArgs e) { if (!_carregando) PreencherTipos(CmbInterruptoresFamilia, CmbInterruptoresTipo, null); }
        void OnFamiliaLuminariasChanged(object sender, SelectionChangedEventArgs e) { if (!_carregando) PreencherTipos(CmbLuminariasFamilia, CmbLuminariasTipo, null); }
        void OnFamiliaFiacaoChanged(object sender, SelectionChangedEventArgs e) { if (!_carregando) PreencherTipos(CmbFiacaoFamilia, CmbFiacaoTipo, null); }

        // exigeTipo: quando falso, basta escolher a família.
        bool LerSlot(CheckBox chk, ComboBox cmbFamilia, ComboBox cmbTipo, string rotulo,
            out FamilyReference slot, bool exigeTipo = true)
        {
            // Returning true with a null slot means "use the defaults". That null is what gets
            // saved, and on reload PreencherSlot reads it back as a checked box.
            slot = null;
            if (chk.IsChecked == true) return true;

            // Markers are stripped first, so a missing family or type that is still saved by name
            // passes validation and is saved again as is.
            var familia = NomeSemSufixo(cmbFamilia.SelectedItem as string);
            var tipo = cmbTipo == null ? null : NomeSemSufixo(cmbTipo.SelectedItem as string);
            // Every call in this window uses the default exigeTipo. Each custom slot therefore
            // needs both a family and a type.
            if (string.IsNullOrWhiteSpace(familia) || (exigeTipo && string.IsNullOrWhiteSpace(tipo)))
            {
                MessageBox.Show(this,
                    (exigeTipo ? $"Escolha a família e o tipo para \"{rotulo}\", " : $"Escolha a família para \"{rotulo}\", ") + "ou marque a opção de usar as famílias padrão BrasaVo.",
                    "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Returning false makes OnOkClick return before anything is saved, so the window
                // stays open.
                return false;
            }

            slot = new FamilyReference { Name = familia, Code = tipo };
            return true;
        }

        void CarregarAbaElementos()
        {
            // The element slot follows the same path as the annotation slots, backed by its own
            // store and listing only lighting-device families.
            var cfg = ElementFamilyStore.Current();

            TxtElInterruptoresPadrao.Text = $"Padrão: \"Interruptor - 1 tecla - Conjunto caixa 4x2_NB_Tools\", com auto-detecção de família de terceiros quando ela não está no projeto. É o interruptor que o \"Posicionar Luminárias\" insere junto com as luminárias.\n{NomeCategorias(CatsElInterruptores)}";

            PreencherSlot(ChkElInterruptoresPadrao, CmbElInterruptoresFamilia, CmbElInterruptoresTipo, cfg.Element, CatsElInterruptores);
        }

        void OnElPadraoChanged(object sender, RoutedEventArgs e) { if (!_carregando) AtualizarHabilitacao(); }
        /// <summary>
        /// Muted while loading, for the same reason as the annotation family handlers.
        /// </summary>
        void OnElFamiliaInterruptoresChanged(object sender, SelectionChangedEventArgs e) { if (!_carregando) PreencherTipos(CmbElInterruptoresFamilia, CmbElInterruptoresTipo, null); }

        void OnOkClick(object sender, RoutedEventArgs e)
        {
            // Valida a altura do forro
            if (!double.TryParse(TxtAlturaForro.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double altura)
                || altura <= 0 || altura > 10)
            {
                // Commas are turned into dots before the invariant parse, so "2,8" reads as 2.8,
                // while "1.234,5" becomes "1.234.5" and fails. The height must be greater than 0
                // and at most 10.
                MessageBox.Show("Informe uma altura válida em metros (ex: 2.800).",
                    "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return; // Não fecha — usuário corrige o valor
            }

            // Offset do piso pode ser negativo (TAG abaixo do piso, ex: TAG de interruptor a
            // -0,05). Aceita valores entre -2 m e +2 m; zero é o padrão (sem deslocamento).
            if (!double.TryParse(TxtAlturaPiso.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double alturaPiso)
                || alturaPiso < -2.0 || alturaPiso > 2.0)
            {
                MessageBox.Show("Informe um offset de piso válido em metros (ex: -0.050).",
                    "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Cada slot lê de forma independente — a validação só avisa quando o estado
            // realmente não dá para inserir nada (marcou personalizado mas não preencheu).
            if (!LerSlot(ChkTomadasPadrao, CmbTomadasFamilia, CmbTomadasTipo, "Tomadas", out var sTomadas)) return;
            if (!LerSlot(ChkInterruptoresPadrao, CmbInterruptoresFamilia, CmbInterruptoresTipo, "Interruptores", out var sInterruptores)) return;
            if (!LerSlot(ChkLuminariasPadrao, CmbLuminariasFamilia, CmbLuminariasTipo, "Luminárias", out var sLuminarias)) return;
            if (!LerSlot(ChkFiacaoPadrao, CmbFiacaoFamilia, CmbFiacaoTipo, "Fiação", out var sFiacao)) return;
            if (!LerSlot(ChkElInterruptoresPadrao, CmbElInterruptoresFamilia, CmbElInterruptoresTipo, "Interruptores", out var sElInterruptores)) return;

            // Reached only when both numbers and all five slots are valid, so any rejection leaves
            // every stored setting untouched.
            ProjectOrigin.SetBaseXMeters(altura);
            ProjectOrigin.SetBaseYMeters(alturaPiso);

            // Slots whose default box is checked are saved as null, which is how the defaults are
            // represented on the next load.
            var configAnota = new TagFamilyConfig
            {
                Primary = sTomadas,
                Secondary = sInterruptores,
                Tertiary = sLuminarias,
                Quaternary = sFiacao
            };
            TagFamilyStore.Save(configAnota);

            var configElementos = new ElementFamilyConfig
            {
                Element = sElInterruptores
            };
            ElementFamilyStore.Save(configElementos);

            // Closes the dialog and reports success to the caller; Cancel instead reports false
            // and saves nothing.
            DialogResult = true;
        }

        void OnCancelClick(object sender, RoutedEventArgs e) { DialogResult = false; }

        void OnCarregarFamiliasClick(object sender, RoutedEventArgs e)
        {
            if (_doc == null)
            {
                MessageBox.Show(this, "Nenhum projeto Revit ativo. Abra um projeto antes de carregar as famílias.", "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button is disabled during the synchronous load to block a second click. The
            // finally block restores it after success or failure.
            BtnCarregarFamilias.IsEnabled = false;
            BtnCarregarFamilias.Content = "Carregando...";
            try
            {
                var resultado = FamilyLoader.LoadAllFamilies(_doc);

                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"Famílias carregadas: {resultado.Loaded}");
                if (resultado.Failed > 0) sb.AppendLine($"Ignoradas: {resultado.Failed}");
                if (resultado.Messages.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine($"Erros ({resultado.Messages.Count}):");
                    // Lists at most ten errors; for example, 13 messages show ten bullet lines
                    // followed by "... (+3)".
                    int max = Math.Min(resultado.Messages.Count, 10);
                    for (int i = 0; i < max; i++) sb.AppendLine($"• {resultado.Messages[i]}");
                    if (resultado.Messages.Count > max) sb.AppendLine($"... (+{resultado.Messages.Count - max})");
                }

                // TrimEnd drops the trailing line break. The warning icon is used whenever any
                // error message exists, even if some families loaded.
                MessageBox.Show(this, sb.ToString().TrimEnd(), "BrasaVo — Carregar Famílias",
                    MessageBoxButton.OK, resultado.Messages.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Falha ao carregar famílias: {ex.Message}", "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnCarregarFamilias.IsEnabled = true;
                BtnCarregarFamilias.Content = "Carregar Famílias";
            }
        }

        void OnResetarSimplificacaoClick(object sender, RoutedEventArgs e)
        {
            if (_doc == null)
            {
                MessageBox.Show(this, "Nenhum projeto Revit ativo.", "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirmar = MessageBox.Show(this,
                "Isto vai remover TODOS os índices (A, B, C…) da planta e da legenda, apagar a legenda de fiação e reexibir todas as tags de fiação ocultas.\n\nDeseja continuar?",
                "Resetar simplificação de fiação", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // The purge removes every index and the wiring legend, so it runs only on an explicit
            // Yes.
            if (confirmar != MessageBoxResult.Yes) return;

            try
            {
                int indices, tagsReexibidas;
                // Revit needs an open transaction to change the document. If ResetarSimplificacoes throws,
                // the using disposes the uncommitted transaction, which rolls back its changes,
                // and the catch reports the error.
                using (var tx = new Transaction(_doc, "Resetar Simplificação de Fiação"))
                {
                    tx.Start();
                    FenbeLio.Revit.Services.SimplificacaoTagsService.ResetarSimplificacoes(_doc, out indices, out tagsReexibidas);
                    tx.Commit();
                }

                // Both counts at zero means the document had no simplification to undo.
                MessageBox.Show(this,
                    indices == 0 && tagsReexibidas == 0
                        ? "Nenhuma simplificação encontrada no projeto."
                        : $"{indices} índice(s) removido(s) e {tagsReexibidas} tag(s) de fiação reexibida(s).",
                    "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Falha ao resetar: {ex.Message}", "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// An async void event handler. Under WPF the code after await resumes on the UI thread, so
        /// it can touch the button directly.
        /// </summary>
        private async void OnVerificarAtualizacoesClick(object sender, RoutedEventArgs e)
        {
            BtnVerificarAtualizacoes.IsEnabled = false;
            BtnVerificarAtualizacoes.Content = "Verificando...";

            try
            {
                var dados = await UpdateChecker.CheckAsync();
                // A null result means the remote query could not be completed.
                if (dados == null)
                {
                    MessageBox.Show(this, "Não foi possível consultar o servidor. Verifique sua conexão.", "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (dados.IsUpdateAvailable)
                {
                    // The update prompt and the rest of the flow belong to UpdateService, so no
                    // further message is shown here.
                    UpdateService.PromptAndUpdate(dados);
                    return;
                }

                MessageBox.Show(this, $"Você está na versão mais recente ({dados.LatestVersion}).", "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                // Runs after the early returns as well, so the button is always restored.
                BtnVerificarAtualizacoes.IsEnabled = true;
                BtnVerificarAtualizacoes.Content = "Verificar atualizações";
            }
        }

        /// <summary>
        /// Starts true so that handlers raised by InitializeComponent and slot loading are ignored.
        /// The constructor sets it to false once both tabs are filled.
        /// </summary>
        bool _carregando = true;
    }
}
