/*
 * Mostrar builds a fixed-size, topmost window that sizes itself to the message and sits at the
 * centre of the screen. Show returns without waiting, and Mostrar hands back a Fechamento that
 * holds the window. A caller wraps the long work in a using block, so the window closes when the
 * block ends, even if the work throws.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FenbeLio.UI
{
    /// <summary>
    /// A small "working" window shown while a long model change runs; disposing the handle closes
    /// it.
    /// </summary>
    public static class Progresso
    {
        public static IDisposable Mostrar(string titulo, string mensagem)
        {
            var janela = new Window
            {
                Title = titulo,
                Content = new TextBlock { Text = mensagem, Margin = new Thickness(16) },
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ShowInTaskbar = false,
                Topmost = true
            };
            janela.Show();
            return new Fechamento(janela);
        }

        private sealed class Fechamento : IDisposable
        {
            private readonly Window _janela;
            public Fechamento(Window janela) { _janela = janela; }
            public void Dispose() => _janela.Close();
        }
    }
}
