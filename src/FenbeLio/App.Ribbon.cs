/*
 * Ribbon helpers for the add-in: GetOrCreatePanel reuses a panel of the same name on the tab,
 * LoadImage turns a file from the Resources folder into a button icon, and GetResourcePath finds a
 * file in a folder beside the assembly or beside its parent folder. GetResourcePath is also what
 * the family loader uses, and both it and LoadImage give null rather than throwing when nothing
 * usable is found.
 */
namespace FenbeLio
{
	public partial class App : global::Autodesk.Revit.UI.IExternalApplication
	{
		private const string TabName = "BrasaVo";

		private const string MainPanelName = "BrasaVo";

		private const string ElectricalPanelName = "Elétrica";

		private const string SettingsPanelName = "Configurações";

		private const string LicensePanelName = "Licença";

		public global::Autodesk.Revit.UI.Result OnShutdown(global::Autodesk.Revit.UI.UIControlledApplication application)
		{
			return global::Autodesk.Revit.UI.Result.Succeeded;
		}

		private static global::Autodesk.Revit.UI.RibbonPanel GetOrCreatePanel(global::Autodesk.Revit.UI.UIControlledApplication application, string tabName, string panelName)
		{
			foreach (global::Autodesk.Revit.UI.RibbonPanel ribbonPanel in application.GetRibbonPanels(tabName))
			{
				if (ribbonPanel.Name == panelName)
				{
					return ribbonPanel;
				}
			}
			return application.CreateRibbonPanel(tabName, panelName);
		}

		private static global::System.Windows.Media.ImageSource LoadImage(string fileName)
		{
			try
			{
				string text = global::FenbeLio.App.GetResourcePath("Resources", fileName);
				if (text == null)
				{
					return null;
				}
				global::System.Windows.Media.Imaging.BitmapImage bitmapImage = new global::System.Windows.Media.Imaging.BitmapImage();
				bitmapImage.BeginInit();
				bitmapImage.UriSource = new global::System.Uri(text);
				// OnLoad reads the whole image at EndInit, so the file isn't held open after the
				// icon is built.
				bitmapImage.CacheOption = global::System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
				bitmapImage.EndInit();
				return bitmapImage;
			}
			catch
			{
				return null;
			}
		}

		internal static string GetResourcePath(string folder, string fileName)
		{
			string directoryName = global::System.IO.Path.GetDirectoryName(global::System.Reflection.Assembly.GetExecutingAssembly().Location);
			string text = global::System.IO.Path.Combine(directoryName, folder, fileName);
			if (global::System.IO.File.Exists(text))
			{
				return text;
			}
			// Fallback one level up: for an assembly in X\bin, X\Resources\icon.png is tried after
			// X\bin\Resources\icon.png.
			string directoryName2 = global::System.IO.Path.GetDirectoryName(directoryName);
			if (directoryName2 != null)
			{
				string text2 = global::System.IO.Path.Combine(directoryName2, folder, fileName);
				if (global::System.IO.File.Exists(text2))
				{
					return text2;
				}
			}

			return null;
		}
	}
}
