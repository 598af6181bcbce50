/*
 * Lists the video lessons as a column of buttons, each of which carries its lesson URL in Tag, and
 * adds a contact button at the bottom. Both kinds of click end in Abrir, which hands the URL to
 * the shell and ignores any failure.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace FenbeLio.UI
{
    /// <summary>Painel de ajuda: aulas em vídeo + contato por WhatsApp.</summary>
    public partial class SuporteWindow : Window
    {
        /// <summary>
        /// The contact button opens this as it is, and nothing else reads it.
        /// </summary>
        private const string WhatsAppUrl = "https://wa.me/5500000000000";

        // Ordem da trilha de aulas.
        private static readonly (string Titulo, string Url)[] Aulas = new[]
        {
            ("Posicionar Luminárias",          "https://www.youtube.com/watch?v=vDUsVtfvGN8&list=PLccNXBm4DHFftMcMPEGVPVtqJSg9vV_0N&index=3"),
            ("Posicionar Tomadas",             "https://www.youtube.com/watch?v=i4QJvTbm4IM&list=PLccNXBm4DHFftMcMPEGVPVtqJSg9vV_0N&index=4"),
            ("Taguiar Tomadas e Luminárias",   "https://www.youtube.com/watch?v=jUdPStFFpLw&list=PLccNXBm4DHFftMcMPEGVPVtqJSg9vV_0N&index=6"),
            ("Editar Circuito",                "https://www.youtube.com/watch?v=TjBUtmClf2E"),
            ("Modelar Eletrodutos",            "https://www.youtube.com/watch?v=JfUAKMrGjv8&list=PLccNXBm4DHFftMcMPEGVPVtqJSg9vV_0N&index=5"),
            ("Checar Conexões",                "https://www.youtube.com/watch?v=zWwgjIV6zl4"),
            ("Dimensionar Quadro",             "https://www.youtube.com/watch?v=5yzie5eJrTg&list=PLccNXBm4DHFftMcMPEGVPVtqJSg9vV_0N&index=7"),
            ("Documentar Fiação",              "https://www.youtube.com/watch?v=nTMV1uNk8_M&list=PLccNXBm4DHFftMcMPEGVPVtqJSg9vV_0N&index=8"),
            ("Quantitativo de cabos",          "https://www.youtube.com/watch?v=rnx68_EgrN4"),
            ("Caminho do Circuito",            "https://www.youtube.com/watch?v=3Ue6DvIhgqU"),
            ("Simplificar TAGs de Fiação",     "https://www.youtube.com/watch?v=A0wNWaRK770&list=PLccNXBm4DHFftMcMPEGVPVtqJSg9vV_0N&index=11"),
            ("Dimensionar Eletrodutos",        "https://www.youtube.com/watch?v=1p0WSd-dF-o&list=PLccNXBm4DHFftMcMPEGVPVtqJSg9vV_0N&index=9"),
            ("Criar Diagrama",                 "https://www.youtube.com/watch?v=S4qDvvVZfJI&list=PLccNXBm4DHFftMcMPEGVPVtqJSg9vV_0N&index=10"),
            ("Preencher Disjuntores",          "https://www.youtube.com/watch?v=Wnbbt200iEo&list=PLccNXBm4DHFftMcMPEGVPVtqJSg9vV_0N&index=12"),
        };

        /// <summary>
        /// One row of the lesson list: the item template binds Titulo to the button text, Url to
        /// the button's Tag, and SeparadorVisivel to the separator below it.
        /// </summary>
        public sealed class AulaItem
        {
            public string Titulo { get; set; }
            public string Url { get; set; }
            public Visibility SeparadorVisivel { get; set; }
        }

        public SuporteWindow()
        {
            InitializeComponent();

            // Separador entre aulas — escondido na última.
            var itens = new List<AulaItem>(Aulas.Length);
            // Rows follow the array's order; with the 14 lessons shown, indices 0 to 12 get a
            // visible separator and index 13, the last, gets Collapsed so no line trails the list.
            for (int i = 0; i < Aulas.Length; i++)
            {
                itens.Add(new AulaItem
                {
                    Titulo = Aulas[i].Titulo,
                    Url = Aulas[i].Url,
                    SeparadorVisivel = i < Aulas.Length - 1 ? Visibility.Visible : Visibility.Collapsed,
                });
            }
            ListaAulas.ItemsSource = itens;
        }

        private void OnAulaClick(object sender, RoutedEventArgs e)
        {
            // The URL comes back from the clicked button's Tag, set by the template binding, and a
            // missing or empty value opens nothing.
            string url = (sender as Button)?.Tag as string;
            if (!string.IsNullOrEmpty(url)) Abrir(url);
        }

        private void OnWhatsAppClick(object sender, RoutedEventArgs e) => Abrir(WhatsAppUrl);

        private static void Abrir(string url)
        {
            // Setting UseShellExecute to true lets the shell open the URL in the default browser,
            // because .NET 8 would otherwise try to run it as an executable; failures are
            // swallowed and the window stays as it was.
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch { /* falha silenciosa — usuário pode copiar o texto manualmente */ }
        }
    }
}
