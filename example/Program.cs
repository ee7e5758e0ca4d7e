// Calls the library as the installer and the program do: the installer's update step, the
// program's start with its model, then the update check and the installer's download.
using System.IO.Compression;
using System.Text.Json;
using FenneVel.Deployment;
using FenneVel.Setup;

if (args.Length is < 3 or > 4)
{
    Console.Error.WriteLine("用法：FenneVel.Example INSTALLATION PACKAGE.zip RELEASES-API-URL [MODEL.gguf]");
    return 2;
}
try
{
    var installation = Path.GetFullPath(args[0]);
    using (var archive = ZipFile.OpenRead(args[1]))
        UpdateTransaction.Apply(installation, archive, () =>
        {
            var files = archive.Entries.Where(e => e.Name != "" && !ApplicationData.IsDataFile(e.FullName)).ToArray();
            foreach (var entry in files)
            {
                var path = Path.Combine(installation, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entry.ExtractToFile(path, true);
            }
            // Apply reads this manifest back on the next update, to remove what the new version drops.
            File.WriteAllText(Path.Combine(installation, "installation-manifest.json"),
                JsonSerializer.Serialize(new { Files = files.Select(e => e.FullName) }));
        });
    InstallerForm.FinishInstallation(installation, Environment.ProcessPath);
    Console.WriteLine("已安装到：" + installation);

    var data = ApplicationData.DirectoryFor(installation);
    if (args.Length == 4) await ModelStore.Import(data, args[3], await ModelStore.Hash(args[3]));
    Console.WriteLine("模型：" + (ModelStore.Resolve(data) ?? "无"));

    var version = typeof(UpdateService).Assembly.GetName().Version!.ToString(3);
    var update = await UpdateService.Check(version, apiUrl: args[2]);
    if (update is null)
    {
        Console.WriteLine("已是最新版本：" + version);
        return 0;
    }
    Console.WriteLine($"新版本：{update.Version}\n{update.Notes}");
    var installer = Path.Combine(data, "cache", "updates", update.Name);
    await ArtifactDownload.Download(update.Url, installer, update.Sha256, new ConsoleProgress());
    Console.WriteLine("\n安装器已下载到：" + installer);
    return 0;
}
catch (Exception error)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}

// Reports on the downloading thread, so the lines come in order.
internal sealed class ConsoleProgress : IProgress<ArtifactDownload.Progress>
{
    public void Report(ArtifactDownload.Progress value) => Console.Write("\r" + value);
}
