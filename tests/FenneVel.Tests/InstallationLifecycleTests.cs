/*
 * Checks that ValidateDirectory throws IOException for the root of the temp folder's drive.
 */
using FenneVel.Setup;

namespace FenneVel.Tests;

public sealed class InstallationLifecycleTests
{
    [Fact]
    public void ValidateDirectory_RefusesAFileSystemRoot()
        => Assert.Throws<IOException>(() => InstallationLifecycle.ValidateDirectory(Path.GetPathRoot(Path.GetTempPath())!));
}
