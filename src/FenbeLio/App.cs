/*
 * Startup of the add-in: it makes sure the tab exists, then fills the licence, electrical and
 * settings panels with one push button per command, each bound by full class name to a command in
 * this assembly. Panels come from GetOrCreatePanel in the ribbon half of this class, so panels
 * already on the tab are reused. Each button gets its icon through SetImage, and a button whose
 * icon can't be loaded is still added.
 */
namespace FenbeLio
{
	public partial class App
	{
		public global::Autodesk.Revit.UI.Result OnStartup(global::Autodesk.Revit.UI.UIControlledApplication application)
		{
			try
			{
				// Runs before any panel is requested, since panels are looked up and created by
				// this tab's name. The empty catch lets startup go on when Revit refuses the tab,
				// as it does for one that already exists.
				application.CreateRibbonTab(TabName);
			}
			catch (global::System.ArgumentException)
			{
			}
			global::Autodesk.Revit.UI.RibbonPanel licensePanel = GetOrCreatePanel(application, TabName, LicensePanelName);
			// Buttons appear in each panel in the order they are added here.
			AddButton(licensePanel, typeof(global::FenbeLio.Commands.LicencaAssinaturaCommand), "Licença e\nAssinatura", "Mostra e gerencia a sua assinatura.", "licenca.png");
			global::Autodesk.Revit.UI.RibbonPanel electricalPanel = GetOrCreatePanel(application, TabName, ElectricalPanelName);
			AddButton(electricalPanel, typeof(global::FenbeLio.Commands.PosicionarTomadasCommand), "Posicionar\nTomadas", "Posiciona as tomadas ao longo das paredes de cada ambiente.", "tomadas.png");
			AddButton(electricalPanel, typeof(global::FenbeLio.Commands.PosicionarLuminariasCommand), "Posicionar\nLuminárias", "Posiciona luminárias em grade e interruptores numa área ou ambiente.", "luminarias.png");
			AddButton(electricalPanel, typeof(global::FenbeLio.Commands.ModelarConduiteCommand), "Modelar\nConduíte", "Modela eletrodutos entre componentes, por ambiente ou até o quadro.", "conduite.png");
			AddButton(electricalPanel, typeof(global::FenbeLio.Commands.CriarCotasCommand), "Criar\nCotas", "Cota os pontos elétricos de cada ambiente ou dos elementos selecionados.", "cotas.png");
			AddButton(electricalPanel, typeof(global::FenbeLio.Commands.EditarCircuitosCommand), "Editar\nCircuitos", "Cria, altera, destaca e exclui os circuitos de um quadro.", "circuitos.png");
			AddButton(electricalPanel, typeof(global::FenbeLio.Commands.DimensionarEletrodutosCommand), "Dimensionar\nEletrodutos", "Dimensiona os eletrodutos da vista pela área dos cabos de cada trecho.", "eletrodutos.png");
			AddButton(electricalPanel, typeof(global::FenbeLio.Commands.DimensionarQuadroCommand), "Dimensionar\nQuadro", "Dimensiona disjuntores, fatores e seções dos circuitos de um quadro (NBR 5410).", "quadro.png");
			AddButton(electricalPanel, typeof(global::FenbeLio.Commands.ChecarConexoesCommand), "Checar\nConexões", "Lista o que está sem rota até o quadro ou sem circuito na vista.", "conexoes.png");
			AddButton(electricalPanel, typeof(global::FenbeLio.Commands.CaminhoCircuitoCommand), "Caminho do\nCircuito", "Mostra, escolhe e bloqueia a rota da fiação de um circuito.", "caminho.png");
			AddButton(electricalPanel, typeof(global::FenbeLio.Commands.CriarDiagramaCommand), "Criar\nDiagrama", "Desenha os diagramas unifilar e multifilar de um quadro em vistas de legenda.", "diagrama.png");
			global::Autodesk.Revit.UI.RibbonPanel settingsPanel = GetOrCreatePanel(application, TabName, SettingsPanelName);
			AddButton(settingsPanel, typeof(global::FenbeLio.Commands.ConfiguracoesProjetoCommand), "Configurações\ndo Projeto", "Alturas, famílias de anotação e de elementos do projeto.", "configuracoes.png");
			AddButton(settingsPanel, typeof(global::FenbeLio.Commands.VerificarAtualizacoesCommand), "Verificar\nAtualizações", "Procura uma versão mais nova do BrasaVo.", "atualizacoes.png");
			AddButton(settingsPanel, typeof(global::FenbeLio.Commands.SuporteCommand), "Suporte", "Aulas em vídeo e contato.", "suporte.png");
			AddButton(settingsPanel, typeof(global::FenbeLio.Commands.SobreCommand), "Sobre", "Versão do BrasaVo.", "sobre.png");
			return global::Autodesk.Revit.UI.Result.Succeeded;
		}

		private static void AddButton(global::Autodesk.Revit.UI.RibbonPanel panel, global::System.Type command, string text, string toolTip, string image)
		{
			// The command's short class name is the button's internal name, so two commands with
			// the same class name can't share a panel. The assembly path and full name are what
			// Revit uses to create the command when the button is pressed.
			global::Autodesk.Revit.UI.PushButtonData pushButtonData = new global::Autodesk.Revit.UI.PushButtonData(command.Name, text, global::System.Reflection.Assembly.GetExecutingAssembly().Location, command.FullName);
			pushButtonData.ToolTip = toolTip;
			try
			{
				// The WPF types sit in SetImage so that a failure to load them surfaces at this
				// call, inside the try, rather than when AddButton itself is compiled.
				SetImage(pushButtonData, image);
			}
			catch (global::System.IO.FileNotFoundException)
			{
				// WPF is missing (a host without a desktop): the button keeps no icon.
			}
			panel.AddItem(pushButtonData);
		}

		private static void SetImage(global::Autodesk.Revit.UI.PushButtonData pushButtonData, string image)
		{
			// LoadImage gives null on any failure, which leaves the button without a large icon.
			pushButtonData.LargeImage = LoadImage(image);
		}
	}
}
