/*
 * Shows the add-in's version, read from the executing assembly, and a logo, with a link that opens
 * the site in the default browser.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace FenbeLio.UI
{
    public partial class SobreWindow : Window
    {
        private const string SiteUrl = "https://produto.example/";

        public SobreWindow()
        {
            InitializeComponent();

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            TxtVersao.Text = version != null
                ? $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}"
                : "?";

            LoadLogo();
        }

        private void LoadLogo()
        {
            // The second path is tried only when the first call returns null; if both return null,
            // the window opens without a logo.
            string logoPath = App.GetResourcePath("Resources\\_source", "icone_NB.png") ?? App.GetResourcePath("Resources", "icone_NB_32.png");
            if (logoPath == null) return;
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new System.Uri(logoPath);
                // OnLoad reads the whole image during EndInit, so the file is not held open
                // afterwards.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                ImgLogo.Source = bmp;
            }
            catch
            {
                // Falha silenciosa — sem logo, o resto continua funcionando.
            }
        }

        private void OnSiteClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = SiteUrl, UseShellExecute = true });
            }
            catch
            {
                // Falha silenciosa — usuário pode copiar texto manualmente.
            }
        }
    }
}
