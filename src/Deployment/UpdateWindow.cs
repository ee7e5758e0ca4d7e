/*
 * Shows the update notes, downloads the installer into the data directory's cache with progress
 * and a SHA-256 check, then starts it elevated and closes. While download is non-null, the Later
 * button, Closing and RequestClose only cancel it. Install then clears it and closes the window
 * itself if a close was requested or the installer started.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenneVel.Deployment;

// 新版本需要用户觉察，但不能把自动更新做成“下载、解压、切换、重启”的多步手术。
internal sealed class UpdateWindow : ModernWindow
{
    readonly AvailableUpdate update;
    readonly string directory;
    readonly string dataDirectory;
    readonly TextBlock status = ModernUI.Text("");
    readonly ProgressBar progress = new();
    readonly Button start;
    CancellationTokenSource? download;

    internal bool InstallerStarted { get; private set; }
    bool closeRequested;
    bool closed;

    internal UpdateWindow(AvailableUpdate update, string directory, string? dataDirectory = null) : base("更新蓝色大肥鱼", "鱼鱼有新版本啦", $"可更新到 {update.Version}", 630, 480)
    {
        this.update = update;
        // Made a full path because it is passed to the installer as an argument and used as its
        // working directory.
        this.directory = Path.GetFullPath(directory);
        this.dataDirectory = dataDirectory ?? ApplicationData.DirectoryFor(directory);
        Body.Children.Add(new TextBlock { Text = "更新内容", FontWeight = FontWeights.SemiBold, Foreground = ModernUI.Blue, Margin = new(0, 0, 0, 10) });
        Body.Children.Add(string.IsNullOrWhiteSpace(update.Notes) ? ModernUI.Text("本次更新没有提供详细说明。") : MarkdownView.Render(update.Notes));
        Body.Children.Add(progress);
        Body.Children.Add(status);
        Actions.Children.Add(ModernUI.Button("稍后", () => {
            // During a download this only cancels; Install then reports the pause and the window
            // stays open.
            if (download is not null) download.Cancel();
            else Close();
        }));
        start = ModernUI.Button("下载并更新", async () => await Install(), primary: true);
        Actions.Children.Add(start);
        // Vetoes closing mid-download and turns it into a cancel; closeRequested makes Install
        // close the window after its cleanup.
        Closing += (_, e) => {
            if (download is not null) {
                closeRequested = true;
                download.Cancel();
                e.Cancel = true;
            }
        };
        Closed += (_, _) => {
            closed = true;
            download?.Cancel();
        };
    }

    internal void RequestClose()
    {
        if (closed) return;
        closeRequested = true;
        download?.Cancel();
        Close();
    }

    async Task Install()
    {
        // Blocks a second click, and blocks any start once closing has begun.
        if (download is not null || closed || closeRequested) return;
        download = new();
        start.IsEnabled = false;
        try {
            var installer = Path.Combine(dataDirectory, "cache", "updates", update.Name);
            status.Text = "正在下载更新…";
            status.BringIntoView();
            await ArtifactDownload.Download(update.Url, installer, update.Sha256, new Progress<ArtifactDownload.Progress>(p => {
                progress.Value = p.Percent;
                status.Text = p.ToString();
            }), download.Token);
            // The runas verb asks for elevation and needs UseShellExecute; the installer gets the
            // target directory and this process ID to wait for.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer) {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = directory,
                ArgumentList = {
                    "--update", directory,
                    "--wait-pid", Environment.ProcessId.ToString(),
                },
            });
            InstallerStarted = true;
        } catch (OperationCanceledException) {
            status.Text = "下载已暂停，可以稍后继续。";
        } catch (Exception ex) {
            // No error dialog is shown once the window is closing or closed.
            if (!closed && !closeRequested) ModernUI.Error(this, "更新未完成", ex);
        } finally {
            download.Dispose();
            download = null;
            start.IsEnabled = true;
        }
        // Runs after finally has cleared download, so the Closing handler no longer vetoes this
        // Close.
        if (InstallerStarted || closeRequested) Close();
    }
}
