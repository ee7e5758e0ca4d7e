using FenneVel.Deployment;

namespace FenneVel.Setup;

internal static class InstallerForm
{
    /// <summary>
    /// Readies the installation that now stands in target, after an install or a rollback: its
    /// data folder is prepared, so legacy data files move into data/. installer is the path of the
    /// running installer.
    /// </summary>
    internal static void FinishInstallation(string target, string? installer) => ApplicationData.Prepare(target);
}
