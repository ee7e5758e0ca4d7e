/*
 * Lets the user install a local GGUF model by downloading it from one of two sources, by importing
 * a file they placed or picked, or by starting without a model. Install and Import each create
 * their own cancellation source, mark the window busy and, on success, save a selection, set
 * Completed and close the window. A close request during that work is deferred. The Closing
 * handler cancels the close and the running work, and the finally block of Install or Import calls
 * Close again once it sees closeRequested. Abandoning a download cancels it, deletes the partial
 * file and switches to manual mode.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
namespace FenneVel.Deployment;

internal sealed class ModelInstallWindow : ModernWindow
{
	private readonly string directory;
	/// <summary>
	/// Source used for automatic download. Checking the manual option leaves it unchanged, so
	/// manual mode opens the page of the source chosen last.
	/// </summary>
	private ModelSource source;
	private readonly RadioButton recommended;
	private readonly RadioButton domestic;
	private readonly RadioButton manual;
	private readonly StackPanel manualPanel;
	private readonly TextBlock status;
	private readonly ProgressBar progress;
	private readonly Button install;
	private readonly Button skip;
	private readonly Button abandon;
	/// <summary>
	/// Set only after the user confirms abandoning. Install's finally block reads and clears it to
	/// decide whether to delete the partial download.
	/// </summary>
	private bool abandonRequested;
	/// <summary>
	/// Non-null only while a download runs. AbandonDownload, RequestClose and the close handlers
	/// cancel it through this field.
	/// </summary>
	private CancellationTokenSource? download;
	private CancellationTokenSource? importing;
	/// <summary>
	/// Once true, the Closing handler stops blocking the window from closing.
	/// </summary>
	private bool succeeded;
	private bool busy;
	/// <summary>
	/// Records a close that was asked for while work was running, so the work's finally block
	/// closes the window when it ends.
	/// </summary>
	private bool closeRequested;
	private bool closed;
	private readonly HttpClient? client;
	private readonly Action<string>? openAddress;
	internal bool Completed { get; private set; }
	internal ModelInstallWindow(string installationDirectory, HttpClient? client = null, Action<string>? openAddress = null)
		: base("安装本地模型", "为鱼鱼准备本地模型", "两个源的模型有所不同，但是均适合本应用。自动安装会从 Hugging Face 或国内 ModelScope 下载约 2.7 GB 的模型。", 650, 630)
	{
		source = ModelStore.HuggingFace;
		recommended = new RadioButton { Content = "Hugging Face（推荐）", GroupName = "ModelSource", IsChecked = true };
		domestic = new RadioButton { Content = "国内源（稳定）", GroupName = "ModelSource" };
		manual = new RadioButton { Content = "手动安装", GroupName = "ModelSource" };
		manualPanel = new StackPanel();
		status = ModernUI.Text("");
		progress = new ProgressBar();
		this.client = client;
		this.openAddress = openAddress;
		directory = Path.GetFullPath(installationDirectory);
		Directory.CreateDirectory(Path.Combine(directory, "models"));
		foreach (var option in new[] { recommended, domestic, manual })
			Body.Children.Add(option);
		recommended.Checked += (_, _) => { source = ModelStore.HuggingFace; SetManual(false); };
		domestic.Checked += (_, _) => { source = ModelStore.Domestic; SetManual(false); };
		manual.Checked += (_, _) => SetManual(true);
		manualPanel.Children.Add(ModernUI.Text("请把下载好的 GGUF 模型放入："));
		manualPanel.Children.Add(new TextBox { Text = Path.Combine(directory, "models"), IsReadOnly = true, TextWrapping = TextWrapping.Wrap });
		var row = new WrapPanel();
		row.Children.Add(ModernUI.Button("打开模型文件夹", () => Open(Path.Combine(directory, "models")), false));
		row.Children.Add(ModernUI.Button("国内模型页面", () => Open(ModelStore.Domestic.Page), false));
		row.Children.Add(ModernUI.Button("Hugging Face 页面", () => Open(ModelStore.HuggingFace.Page), false));
		row.Children.Add(ModernUI.Button("选择已下载文件", async () => await PickFile(), false));
		manualPanel.Children.Add(row);
		manualPanel.Visibility = System.Windows.Visibility.Collapsed;
		Body.Children.Add(manualPanel);
		Body.Children.Add(progress);
		Body.Children.Add(status);
		skip = ModernUI.Button("先无模型启动", FinishWithoutModel, false);
		install = ModernUI.Button("下载并安装", async () => await Install());
		abandon = ModernUI.Button("放弃并转为手动安装", AbandonDownload, false);
		abandon.Visibility = System.Windows.Visibility.Collapsed;
		Actions.Children.Add(skip);
		Actions.Children.Add(abandon);
		Actions.Children.Add(install);
		// While work is running and has not succeeded, the close is cancelled and turned into a
		// cancellation request. The close is retried after busy is cleared.
		Closing += (_, e) => {
			if (busy && !succeeded) {
				closeRequested = true;
				download?.Cancel();
				importing?.Cancel();
				e.Cancel = true;
				status.Text = "正在停止并保留进度…";
			}
		};
		Closed += (_, _) => { closed = true; download?.Cancel(); importing?.Cancel(); };
		// Checks the domestic option when the most recently written .partial file belongs to that
		// source. Its Checked handler then sets source, so a resumed download continues from the
		// same place. For example, if both sources have partials and the domestic one was written
		// later, domestic is selected.
		if (ModelStore.Sources.Where(s => File.Exists(Path.Combine(directory, "models", s.FileName) + ".partial")).OrderByDescending(s => File.GetLastWriteTimeUtc(Path.Combine(directory, "models", s.FileName) + ".partial")).FirstOrDefault()?.Id == ModelStore.Domestic.Id)
			domestic.IsChecked = true;
		RefreshDownloadAction();
	}
	private void AbandonDownload()
	{
		var attempt = download;
		if (attempt is null || attempt.IsCancellationRequested || abandonRequested) return;
		abandon.IsEnabled = false;
		var choice = ModernUI.Choice(this, "放弃自动安装？", "放弃自动安装会删除已下载的部分模型，您可以手动安装模型。", ["放弃自动安装", "不要放弃"]);
		// The modal choice lets other events run. Nothing is done if the window was closed, the
		// work succeeded, or a different attempt replaced this one in the meantime.
		if (closed || closeRequested || succeeded || !ReferenceEquals(download, attempt)) return;
		if (choice == 0) {
			abandonRequested = true;
			status.Text = "正在停止自动安装并清理未完成的下载…";
			attempt.Cancel();
		}
		else
			RefreshDownloadAction();
	}
	internal void RequestClose()
	{
		if (closed)
			return;
		closeRequested = true;
		download?.Cancel();
		importing?.Cancel();
		// Owned dialogs, such as open choice boxes, are closed first so this window does not stay
		// blocked behind them.
		foreach (var window in OwnedWindows.Cast<Window>().ToArray()) window.Close();
		Close();
	}
	private void RefreshDownloadAction()
	{
		// The label reflects the mode, and whether a .partial file exists for the current source.
		install.Content = manual.IsChecked == true ? "我已放好，检查并继续" : File.Exists(Path.Combine(directory, "models", source.FileName) + ".partial") ? "继续下载" : "下载并安装";
		abandon.Visibility = download is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
		// Abandoning is offered only once per live, uncancelled attempt.
		abandon.IsEnabled = download is not null && !download.IsCancellationRequested && !abandonRequested;
	}
	private void Open(string address)
	{
		try { if (openAddress is not null) openAddress(address); else Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
		catch (Exception exception) { ModernUI.Error(this, "未能打开", exception); }
	}
	private void SetManual(bool value)
	{
		manualPanel.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		RefreshDownloadAction();
		if (value) Open(source.Page);
	}
	private void SetBusy(bool busy)
	{
		this.busy = busy;
		// The busy flag is updated even after closing so the Closing handler stays correct, but
		// controls are left alone.
		if (closed) return;
		install.IsEnabled = skip.IsEnabled = manual.IsEnabled = domestic.IsEnabled = recommended.IsEnabled = !busy;
		manualPanel.IsEnabled = !busy;
		RefreshDownloadAction();
	}
	private void FinishWithoutModel()
	{
		ModelStore.Save(directory, new ModelStore.Selection("none", null, null));
		Completed = true;
		succeeded = true;
		Close();
	}
	private async Task PickFile()
	{
		var dialog = new OpenFileDialog { Filter = "GGUF 模型 (*.gguf)|*.gguf|所有文件 (*.*)|*.*", InitialDirectory = Path.Combine(directory, "models"), CheckFileExists = true };
		if (dialog.ShowDialog(this) == true && !closed && !closeRequested) await Import(dialog.FileName);
	}
	private async Task Import(string path)
	{
		if (busy || closed || closeRequested)
			return;
		var cancellation = new CancellationTokenSource();
		try {
			importing = cancellation;
			SetBusy(true);
			try {
				if (!ModelStore.IsGguf(path)) throw new InvalidDataException("请选择有效的 GGUF 模型文件。");
				status.Text = "正在检查模型…";
				progress.IsIndeterminate = true;
				var hash = await ModelStore.Hash(path, cancellation.Token);
				progress.IsIndeterminate = false;
				// A hash outside the expected set needs the user to pick "继续使用" (index 0). Any
				// other answer returns, and the finally block still clears the busy state.
				if (!ModelStore.Expected(hash) && ModernUI.Choice(this, "使用此模型？", "这不是本软件期待的模型，您可以尝试使用，但稳定性无法保证", ["继续使用", "取消"]) != 0) return;
				// A cancellation that arrived during the dialog is honoured before any copying
				// starts.
				cancellation.Token.ThrowIfCancellationRequested();
				await ModelStore.Import(directory, path, hash, cancellation.Token);
				Completed = true; succeeded = true; Close();
			} catch (OperationCanceledException) { } catch (Exception exception) {
				if (!closed && !closeRequested) ModernUI.Error(this, "模型安装未完成", exception);
			} finally { importing = null; progress.IsIndeterminate = false; SetBusy(false); if (closeRequested && !closed) Close(); }
		} finally { cancellation?.Dispose(); }
	}
	private async Task Install()
	{
		if (busy || closed || closeRequested)
			return;
		if (manual.IsChecked == true) {
				// In manual mode, if exactly one .gguf file is in the models folder (ignoring
				// names containing "mmproj"), it is imported directly. Zero or several files fall
				// back to the file dialog.
				var copies = Directory.GetFiles(Path.Combine(directory, "models"), "*.gguf").Where(p => !Path.GetFileName(p).Contains("mmproj", StringComparison.OrdinalIgnoreCase)).ToArray();
				if (copies.Length == 1) await Import(copies[0]); else await PickFile();
			return;
		}
		// Captured so that saving and discarding refer to the source this attempt actually used.
		var activeSource = source;
		abandonRequested = false;
		download = new CancellationTokenSource(); SetBusy(true);
		try {
			var path = Path.Combine(directory, "models", activeSource.FileName);
			status.Text = "正在从" + activeSource.Label + "下载模型…";
			// Progress reports are dropped after closing or cancellation. The comparison with
			// false also drops them when download is already null.
			await ArtifactDownload.Download(activeSource.Url, path, activeSource.Sha256, new Progress<ArtifactDownload.Progress>(p => { if (closed || closeRequested || download?.IsCancellationRequested != false) return; progress.Value = p.Percent; status.Text = p.ToString(); }), download.Token, client);
			// A cancellation that arrives after the download finishes still stops the selection
			// from being saved.
			download.Token.ThrowIfCancellationRequested();
			if (!ModelStore.IsGguf(path)) throw new InvalidDataException("下载文件不是有效的 GGUF 模型。");
			ModelStore.Save(directory, new ModelStore.Selection(activeSource.Id, activeSource.FileName, activeSource.Sha256));
			Completed = true; succeeded = true; Close();
		} catch (OperationCanceledException) {
			if (!closed && !closeRequested && !abandonRequested)
				status.Text = "下载已停止，已有进度已保留。";
		} catch (Exception) {
			if (closed || closeRequested || abandonRequested)
				return;
			var choice = ModernUI.Choice(this, "模型下载未完成", "您可以改善网络环境后重试，手动安装模型，或无模型启动。", ["重试", "手动安装模型", "无模型启动"]);
			// The retry is posted to the dispatcher so it runs after this finally block has
			// cleared download and busy. A direct call would return at once because busy is still
			// set.
			if (choice == 0)
				Dispatcher.BeginInvoke(new Action(async () => await Install()));
			else if (choice == 1)
				manual.IsChecked = true;
			else if (choice == 2)
				FinishWithoutModel();
		} finally {
			// Clearing download before SetBusy hides the abandon button in RefreshDownloadAction.
			download.Dispose(); download = null;
			var discardPartial = abandonRequested;
			abandonRequested = false;
			if (discardPartial) {
				try { ModelStore.DiscardPartial(directory, activeSource); }
				catch (Exception exception) { discardPartial = false; if (!closed && !closeRequested) ModernUI.Error(this, "未能清理未完成的下载", exception); }
			}
			SetBusy(false);
			// A deferred close takes priority over the abandoned-state message.
			if (closeRequested && !closed) Close();
			else if (discardPartial && !closed)
			{ progress.Value = 0; status.Text = "已放弃自动安装，请手动安装模型。"; manual.IsChecked = true; }
		}
	}
}
