/*
 * Starts the add-in against a UI stub and checks that every IExternalCommand type in the
 * FenbeLio.Commands namespace has a push button on the BrasaVo tab, matched by full class name. It
 * also requires the license command's button to sit on the panel named Licença.
 */
using System.Linq;
using Autodesk.Revit.UI;
using Xunit;

namespace FenbeLio.Tests
{
    public class StartupTests
    {
        [Fact]
        public void OnStartup_puts_a_button_for_each_command_on_the_BrasaVo_tab()
        {
            var ui = new UIControlledApplication();
            Assert.Equal(Result.Succeeded, new App().OnStartup(ui));

            var buttons = ui.Tabs["BrasaVo"].SelectMany(p => p.Items).OfType<PushButton>().ToList();
            System.Type[] types;
            // When some types fail to load, GetTypes throws; the exception's Types array still
            // holds the loadable types, with nulls for the rest, which is why the filter checks
            // for null.
            try { types = typeof(App).Assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException ex) { types = ex.Types; } // the windows need WPF
            var commands = types
                .Where(t =>
                {
                    try { return t != null && t.Namespace == "FenbeLio.Commands" && typeof(IExternalCommand).IsAssignableFrom(t); }
                    catch (System.IO.FileNotFoundException) { return false; } // nested in a window
                }).ToList();
            Assert.NotEmpty(commands);
            // Every command needs at least one button whose class name equals the command's full
            // name.
            Assert.All(commands, c => Assert.Contains(buttons, b => b.ClassName == c.FullName));
            Assert.Equal("Licença", ui.Tabs["BrasaVo"].Single(p => p.Items.Any(b => ((PushButton)b).ClassName.EndsWith("LicencaAssinaturaCommand"))).Name);
        }
    }
}
