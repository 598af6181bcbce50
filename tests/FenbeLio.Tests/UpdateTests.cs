/*
 * Runs the update check and download against a local UpdateServer on port 5093, which the static
 * constructor sets as the update URL. The first test expects the command to return Cancelled, then
 * checks that a newer listed version is reported and that its installer downloads byte for byte
 * with progress ending at 100. The second test covers an equal version, an older version and an
 * unreachable server.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CircuitExport;
using FenbeLio.Commands;
using Stubs.Servers;
using Xunit;

namespace FenbeLio.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel with one another, so these tests do
    /// not compete for the port or the environment variables.
    /// </summary>
    [Collection("auth")]
    public class UpdateTests
    {
        /// <summary>
        /// A static constructor runs before any test in the class, so the environment is set before
        /// the first check reads it.
        /// </summary>
        static UpdateTests()
        {
            Environment.SetEnvironmentVariable("BRASAVO_UPDATE_URL", "http://127.0.0.1:5093/");
            // A new temporary directory for each run means anything resolved through XDG_DATA_HOME
            // starts out empty.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "brasavo-tests-" + Guid.NewGuid()));
        }

        [Fact]
        public async Task Update_check_behind_the_gate_finds_a_newer_version_and_downloads_it()
        {
            string message = "";
            var data = new ExternalCommandData { Application = new UIApplication(new Document()) };
            Assert.Equal(Result.Cancelled, new VerificarAtualizacoesCommand().Execute(data, ref message, new ElementSet()));

            // Seed 1 gives the same 200000-byte payload on every run, for comparing against the
            // downloaded file.
            var installer = new byte[200000];
            new Random(1).NextBytes(installer);
            using (new UpdateServer(5093, "9.1.0", installer))
            {
                var info = await UpdateChecker.CheckAsync();
                Assert.True(info.IsUpdateAvailable);
                Assert.Equal(new Version(9, 1, 0), info.LatestVersion);
                int last = 0;
                // SyncProgress reports inline, so last already holds the final value when the
                // await returns.
                string path = await UpdateDownloader.DownloadAsync(info.DownloadUrl, info.LatestVersion.ToString(), new SyncProgress(p => last = p));
                Assert.Equal("FenbeLio-9.1.0.msi", Path.GetFileName(path));
                Assert.Equal(installer, File.ReadAllBytes(path));
                Assert.Equal(100, last);
                // A version string with a relative path part is refused with ArgumentException.
                await Assert.ThrowsAsync<ArgumentException>(() => UpdateDownloader.DownloadAsync(info.DownloadUrl, "../x", null));
            }
        }

        [Fact]
        public async Task Update_check_reports_the_installed_version_as_current_and_nothing_when_the_server_is_down()
        {
            using (new UpdateServer(5093, UpdateChecker.GetCurrentVersion().ToString(), new byte[0]))
                Assert.False((await UpdateChecker.CheckAsync()).IsUpdateAvailable);
            // A server that lists an older version offers no downgrade.
            using (new UpdateServer(5093, "0.9.0", new byte[0]))
                Assert.False((await UpdateChecker.CheckAsync()).IsUpdateAvailable);
            // With both servers disposed, nothing listens on the port, and the check returns null
            // instead of throwing.
            Assert.Null(await UpdateChecker.CheckAsync());
        }

        /// <summary>
        /// Calls the callback directly on the reporting thread, unlike Progress&lt;T&gt;, which
        /// posts to a captured context or the thread pool.
        /// </summary>
        private sealed class SyncProgress(Action<int> report) : IProgress<int>
        {
            public void Report(int value) => report(value);
        }
    }
}
