/*
 * Checks an update manifest and asks the user whether to update. If they accept, it downloads the
 * installer behind a progress window, schedules the installer to run after Revit exits, and asks
 * Revit's main window to close. PromptAndUpdate fixes the order: DownloadInstaller must return a
 * path before LaunchInstaller builds the PowerShell command from it. Download failures and launch
 * failures are caught separately and shown in dialogs, so Revit keeps running in both cases. The
 * launch error dialog also shows where the downloaded file was saved.
 */
namespace CircuitExport
{
    /// <summary>
    /// Aviso de atualização obrigatória. Se houver versão mais nova que a instalada, um diálogo
    /// pede pra atualizar. Sim → baixa o MSI, fecha o Revit e o instalador roda. Não → o Revit
    /// segue normalmente, sem bloqueio.
    /// </summary>
    public static class UpdateService
    {
        public static void PromptAndUpdate(UpdateInfo manifest)
        {
            // A null manifest, or one with no available update, exits silently without showing any
            // dialog.
            if (manifest == null || !manifest.IsUpdateAvailable) return;

            var td = new Autodesk.Revit.UI.TaskDialog("Atualização obrigatória — BrasaVo Tools");
            td.MainInstruction = "Nova versão disponível. Deseja fechar o Revit e prosseguir com a instalação?";
            // A null CurrentVersion is shown as "?", and the release notes are appended only when
            // they are not empty.
            td.MainContent =
                $"Versão instalada: {(manifest.CurrentVersion != null ? manifest.CurrentVersion.ToString() : "?")}\n" +
                $"Versão mais recente: {manifest.LatestVersion}\n\n" +
                "Salve seus trabalhos antes de continuar. O Revit será fechado e o " +
                "instalador abrirá automaticamente." +
                (string.IsNullOrEmpty(manifest.ReleaseNotes)
                    ? ""
                    : "\n\nNotas da versão:\n" + manifest.ReleaseNotes);
            // With no common buttons and cancellation allowed, the only ways out are the command
            // link or closing the dialog, and closing gives a different result.
            td.CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.None;
            td.AllowCancellation = true;
            td.AddCommandLink(
                Autodesk.Revit.UI.TaskDialogCommandLinkId.CommandLink1,
                "Sim, fechar Revit e atualizar",
                "Baixa o instalador, fecha o Revit (com chance de salvar) e roda o instalador automaticamente.");

            // Any result other than the command link, including cancelling the dialog, returns and
            // leaves Revit running as it was.
            if (td.Show() != Autodesk.Revit.UI.TaskDialogResult.CommandLink1)
            {
                return;
            }

            string msiPath;
            try
            {
                msiPath = DownloadInstaller(manifest);
            }
            catch (System.Exception download)
            {
                Autodesk.Revit.UI.TaskDialog.Show(
                    "Erro no download",
                    "Não foi possível baixar a atualização:\n\n" + download.Message +
                    "\n\nVerifique sua conexão e tente novamente.");
                return;
            }

            try
            {
                LaunchInstaller(msiPath);
            }
            catch (System.Exception launch)
            {
                Autodesk.Revit.UI.TaskDialog.Show(
                    "Erro ao iniciar atualização",
                    "Não foi possível iniciar o instalador:\n\n" + launch.Message +
                    "\n\nArquivo baixado em:\n" + msiPath);
            }
        }

        /// <summary>
        /// (1) Via WMI Win32_Process.Create, sobe um PowerShell desacoplado que espera este
        /// processo encerrar e então roda o msiexec; (2) se o WMI falhar, o mesmo PowerShell é
        /// iniciado por Process.Start; (3) pede o fechamento da janela principal do Revit com
        /// CloseMainWindow() pelo Dispatcher.
        /// </summary>
        private static void LaunchInstaller(string msiPath)
        {
            var minhaPid = System.Diagnostics.Process.GetCurrentProcess().Id;
            // Single quotes are doubled so the path fits inside the PowerShell single-quoted
            // argument, so a'b.msi becomes a''b.msi.
            var msiSafe = msiPath.Replace("'", "''");
            // Wait-Process blocks until this Revit process exits. If the process has already
            // exited, the error is caught and the script goes on to msiexec. -Wait keeps
            // PowerShell alive until the installer finishes.
            var innerScript = $"try {{ Wait-Process -Id {minhaPid} -ErrorAction Stop }} catch {{}}; "
                            + $"Start-Process -FilePath 'msiexec.exe' -ArgumentList '/i \"{msiSafe}\"' -Wait";
            // Double quotes in the script are backslash-escaped because the whole script is
            // wrapped in double quotes after -Command.
            var commandLine = $"powershell.exe -NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass "
                            + $"-Command \"{innerScript.Replace("\"", "\\\"")}\"";

            try
            {
                // Win32_Process.Create starts PowerShell through the WMI service, so the new
                // process is not a child of this process.
                using (var wmi = new System.Management.ManagementClass("Win32_Process"))
                {
                    using (var inParams = wmi.GetMethodParameters("Create"))
                    {
                        inParams["CommandLine"] = commandLine;
                        using (var outParams = wmi.InvokeMethod("Create", inParams, null))
                        {
                            // A null result is treated as the non-zero code 1. Any non-zero code
                            // throws, and the catch below then falls back to Process.Start.
                            uint returnValue = outParams != null ? (uint)outParams["ReturnValue"] : 1u;
                            if (returnValue != 0)
                            {
                                throw new System.Exception($"WMI Win32_Process.Create retornou {returnValue}");
                            }
                        }
                    }
                }
            }
            catch
            {
                // WMI indisponível → fallback via Process.Start a partir do Revit.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -Command \"{innerScript.Replace("\"", "\\\"")}\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }

            try
            {
                // Closing is posted to the UI dispatcher instead of ending the process, so Revit
                // shuts down through its normal close path. Once Revit exits, Wait-Process returns
                // and msiexec starts. If Application.Current is null or the call throws, the catch
                // ignores it, and the script keeps waiting for the process to end.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    System.Diagnostics.Process.GetCurrentProcess().CloseMainWindow();
                }));
            }
            catch
            {
                // Dispatcher indisponível: o instalador já foi disparado.
            }
        }

        private static string DownloadInstaller(UpdateInfo manifest)
        {
            // ShowDialog below blocks this thread until the window closes. The download therefore
            // runs on a pool thread and hands back its path or exception through the two captured
            // locals.
            var win = new FenbeLio.UI.UpdateProgressWindow();
            string resultado = null;
            System.Exception erro = null;

            var task = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    // If LatestVersion is null, ToString throws, and that exception lands in erro
                    // like any other download failure.
                    var progress = new System.Progress<int>(pct => win.SetProgress(pct));
                    resultado = await UpdateDownloader.DownloadAsync(manifest.DownloadUrl, manifest.LatestVersion.ToString(), progress).ConfigureAwait(false);
                }
                catch (System.Exception ex)
                {
                    erro = ex;
                }
                finally
                {
                    // The finally closes the window through its own dispatcher on both success and
                    // failure, and that close is what lets ShowDialog return.
                    win.Dispatcher.BeginInvoke(new System.Action(() => win.Close()));
                }
            });

            win.ShowDialog();

            // Espera o download terminar caso a janela tenha sido fechada antes.
            task.Wait();
            // Rethrowing on the caller's thread lets the catch in PromptAndUpdate show the
            // download error.
            if (erro != null) throw erro;
            return resultado;
        }
    }
}
