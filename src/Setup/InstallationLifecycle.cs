namespace FenneVel.Setup;

internal static class InstallationLifecycle
{
    /// <summary>
    /// Gives the installation folder's full path. A file-system root is refused, since an update
    /// moves and deletes what lies under the folder.
    /// </summary>
    internal static string ValidateDirectory(string directory)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        if (full == Path.GetPathRoot(full)) throw new IOException("安装目录无效：" + full);
        return full;
    }
}
