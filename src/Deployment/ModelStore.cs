/*
 * Finds, validates and imports the local GGUF model and records the choice, and also supplies a
 * small WPF dialog toolkit. Resolve reads the saved selection and checks files in the models
 * subfolder with IsGguf. Import copies a chosen file there, verifies its header and hash, then
 * calls Save. ModernUI.Choice builds a ModernWindow, adds one button per label and blocks until
 * one is clicked or the window closes.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace FenneVel.Deployment;
internal static class ModelStore
{
    internal static readonly ModelSource HuggingFace = new("huggingface", "Hugging Face（推荐）", "Qwen3.5-4B-heretic-Q4_K_M.gguf", "https://huggingface.co/Biomanticus/Qwen3.5-4B-heretic-gguf/resolve/b63ff4662e4863cfa005c9cd8ed34b87ed44b7e1/Qwen3.5-4B-heretic-f16_Q4_K_M.gguf?download=true", "https://huggingface.co/Biomanticus/Qwen3.5-4B-heretic-gguf/tree/b63ff4662e4863cfa005c9cd8ed34b87ed44b7e1", "8485535a36c9f333574d08b650ad698ac02ec30752bd9cd87e493a3b7531bee1");
    internal static readonly ModelSource Domestic = new("modelscope", "国内源（稳定）", "qwen3-5-4B-Q4_K_M.gguf", "https://modelscope.cn/models/diodel/Qwen3.5-4B-Q4_K_M-GGUF/resolve/124e4a76470ea89369ecddc493a8c1d75e3c9498/qwen3-5-4B-Q4_K_M.gguf", "https://modelscope.cn/models/diodel/Qwen3.5-4B-Q4_K_M-GGUF/files", "de8e96cd0d0c358487091aaaed1346bc02e61da3d4b412c833662702e233e78c");
    internal static readonly ModelSource[] Sources = [HuggingFace, Domestic];
    internal const string SelectionName = "model-selection.json";
    /// <summary>
    /// Any failure, such as a missing file or malformed JSON, yields null, which means no saved
    /// selection.
    /// </summary>
    internal static Selection? ReadSelection(string directory) { try { return JsonSerializer.Deserialize<Selection>(File.ReadAllText(Path.Combine(directory, SelectionName))); } catch { return null; } }
    /// <summary>
    /// A saved source of "none" gives null. A saved file name is used on its own, so if that file
    /// is missing or invalid the result is null with no fallback. Only when no name is saved are
    /// the built-in names probed in order, and the first valid GGUF wins.
    /// </summary>
    internal static string? Resolve(string directory)
    {
        var selected = ReadSelection(directory);
        if (selected?.Source == "none") return null;
        if (selected?.FileName is { } name)
        {
            // Keeps the path inside models: for "../x.gguf", GetFileName gives "x.gguf", the names
            // differ and null is returned.
            if (Path.GetFileName(name) != name) return null;
            var path = Path.Combine(directory, "models", name);
            return IsGguf(path) ? path : null;
        }
        foreach (var candidate in new[] { HuggingFace.FileName, "Qwen3.5-4B-heretic-f16_Q4_K_M.gguf", Domestic.FileName })
        {
            var path = Path.Combine(directory, "models", candidate);
            if (IsGguf(path)) return path;
        }
        return null;
    }
    internal static bool IsGguf(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            // The header read below is 4 + 4 + 8 + 8 = 24 bytes, so shorter files are rejected
            // before any read.
            if (file.Length < 24) return false;
            using var reader = new BinaryReader(file);
            // Checks the fixed four-byte magic value, then requires the 32-bit field and both
            // 64-bit fields after it to be nonzero.
            return reader.ReadUInt32() == 0x46554747 && reader.ReadUInt32() > 0 && reader.ReadUInt64() > 0 && reader.ReadUInt64() != 0;
        }
        catch { return false; }
    }
    internal static void Save(string directory, Selection selection)
    {
        Directory.CreateDirectory(directory); var file = Path.Combine(directory, SelectionName);
        // The JSON is written to a .tmp sibling and then moved over the target, so the selection
        // file is replaced only after the whole JSON has been written.
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(selection));
        File.Move(file + ".tmp", file, true);
    }
    internal static async Task<string> Hash(string path, CancellationToken token=default)
    {
        await using var input = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(input, token)).ToLowerInvariant();
    }
    internal static bool Expected(string hash) => Sources.Any(s => hash.Equals(s.Sha256, StringComparison.OrdinalIgnoreCase));
    internal static void DiscardPartial(string directory, ModelSource source)
    {
        // Blank names and names with directory parts are refused, so the delete stays inside
        // models.
        if (Path.GetFileName(source.FileName) != source.FileName || string.IsNullOrWhiteSpace(source.FileName)) throw new InvalidDataException("模型文件名无效。");
        File.Delete(Path.Combine(Path.GetFullPath(directory), "models", source.FileName) + ".partial");
    }
    internal static async Task Import(string directory, string sourcePath, string hash, CancellationToken token=default)
    {
        if (!IsGguf(sourcePath)) throw new InvalidDataException("请选择有效的 GGUF 模型文件。");
        var modelsDir = Path.Combine(directory, "models");
        Directory.CreateDirectory(modelsDir);
        var name = Path.GetFileName(sourcePath);
        var destination = Path.Combine(modelsDir, name);
        // A file already in models under the same name is recorded without copying or rehashing.
        // Paths compare case-insensitively on Windows and ordinally elsewhere.
        if (!Path.GetFullPath(sourcePath).Equals(Path.GetFullPath(destination), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            // The copy is checked as a ".importing" file and moved over the destination only if it
            // is valid, so a failed copy never replaces an existing model.
            var partial = destination + ".importing";
            await using (var source = File.OpenRead(sourcePath)) await using (var output = File.Create(partial)) await source.CopyToAsync(output, token);
            // The hash comparison is case-sensitive, so the caller's hash must be lowercase like
            // the Hash output.
            if (!IsGguf(partial) || await Hash(partial, token) != hash) throw new InvalidDataException("模型文件复制未完成，请重试。");
            File.Move(partial, destination, true);
        }
        // A hash matching a known source records that source's id; any other hash is recorded as
        // "manual".
        var matched = Sources.FirstOrDefault(s => s.Sha256.Equals(hash, StringComparison.OrdinalIgnoreCase));
        Save(directory, new(matched?.Id ?? "manual", name, hash));
    }
    internal sealed record Selection(string Source, string FileName, string Sha256);
}
internal class ModernWindow : Window
{
    internal readonly StackPanel Body=new() { Margin=new Thickness(30) };
    internal readonly WrapPanel Actions=new() { HorizontalAlignment=System.Windows.HorizontalAlignment.Right, Margin=new Thickness(30,8,22,22) };
    internal ModernWindow(string title,string heading,string description,double width=620,double height=470)
    {
        // Size is clamped to the work area minus 32: with a 600-pixel-wide work area, a requested
        // 620 becomes 568.
        Title=title; Width=Math.Min(width,SystemParameters.WorkArea.Width-32); Height=Math.Min(height,SystemParameters.WorkArea.Height-32);
        MinWidth=Math.Min(430,Width); MinHeight=Math.Min(300,Height); WindowStartupLocation=WindowStartupLocation.CenterScreen;
        Background=new SolidColorBrush(Color.FromRgb(246,247,251)); Foreground=new SolidColorBrush(Color.FromRgb(38,51,76)); FontFamily=new FontFamily("Microsoft YaHei UI"); FontSize=14;
        using var theme=typeof(ModernWindow).Assembly.GetManifestResourceStream("FenneVel.ModernTheme.xaml")!;
        Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(theme));
        Body.Children.Add(new TextBlock{Text="蓝色大肥鱼",Foreground=ModernUI.Blue,FontSize=14,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,12)});
        Body.Children.Add(new TextBlock{Text=heading,FontSize=26,FontWeight=FontWeights.Bold,Margin=new Thickness(0,0,0,12)});
        Body.Children.Add(ModernUI.Text(description));
        // Actions is docked first so the ScrollViewer, added last, fills the rest; buttons stay
        // visible while long content scrolls.
        var root=new DockPanel{Background=Background}; DockPanel.SetDock(Actions,Dock.Bottom); root.Children.Add(Actions);
        root.Children.Add(new ScrollViewer{Content=Body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
        Content=root;
    }
}
internal static class ModernUI
{
    internal static readonly Brush Blue = new SolidColorBrush(Color.FromRgb(80, 96, 152));
    /// <summary>
    /// OnExplicitShutdown keeps a newly created Application from shutting down when its first
    /// dialog closes.
    /// </summary>
    internal static Application EnsureApplication() => Application.Current ?? new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
    internal static TextBlock Text(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, LineHeight = 24, Margin = new Thickness(0, 0, 0, 12) };
    internal static Button Button(string text, Action action, bool primary = false)
    {
        var button=new Button{Content=text};
        if(primary){button.Background=Blue;button.Foreground=Brushes.White;button.BorderBrush=Blue;}
        button.Click+=(_,_)=>action();
        return button;
    }
    /// <summary>
    /// Returns the zero-based index of the clicked label, or -1 if the window is closed any other
    /// way; the first label is styled as primary.
    /// </summary>
    internal static int Choice(Window? owner, string title, string message, params string[] labels)
    {
        EnsureApplication();
        var dialog=new ModernWindow(title,title,message,570,330){ShowInTaskbar=owner is null};
        if(owner?.IsVisible==true){dialog.Owner=owner;dialog.WindowStartupLocation=WindowStartupLocation.CenterOwner;}
        var result=-1;
        // selected copies i on each iteration; capturing i itself would give every button the
        // value labels.Length.
        for(var i=0;i<labels.Length;i++){var selected=i;dialog.Actions.Children.Add(Button(labels[i],()=>{result=selected;dialog.Close();},i==0));}
        dialog.ShowDialog(); return result;
    }
    internal static void Error(Window? owner,string title,Exception error)=>Choice(owner,title,error.Message,"确定");
}
