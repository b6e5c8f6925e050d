/*
 * Checks three things: that the settings store keeps the last good file and falls back to defaults
 * on bad JSON, the order in which ExternalAppResolver looks for a program, and when
 * SelfInstallPaths asks for self-installation. Each test gets its own temporary folder, which
 * Dispose removes.
 */
using CallerOverlay.Core.Configuration;
using CallerOverlay.Core.Integration;

namespace CallerOverlay.Tests;

public sealed class ConfigurationTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("calleroverlay");

    public void Dispose() => _folder.Delete(recursive: true);

    [Fact]
    public void SettingsStoreKeepsTheLastValidFile()
    {
        // The file sits in a "sub" folder that does not exist yet, so Save has to create it.
        var store = new SettingsStore(Path.Combine(_folder.FullName, "sub", "settings.json"));
        store.Save(new AppSettings { Provider = "UsbModem", SerialPortName = "COM7", Host = string.Empty });

        // A timeout of 0 fails validation, and the file written before is left unchanged.
        Assert.Throws<InvalidOperationException>(() => store.Save(new AppSettings { NotificationTimeoutSeconds = 0 }));
        var loaded = store.Load();

        Assert.Equal("UsbModem", loaded.Provider);
        Assert.Equal("COM7", loaded.SerialPortName);
        Assert.Equal(string.Empty, loaded.Host);
    }

    [Fact]
    public void SettingsStoreFallsBackToDefaultsForAMalformedFile()
    {
        var path = Path.Combine(_folder.FullName, "settings.json");
        File.WriteAllText(path, "{ \"provider\": ");

        Assert.Equal(AppSettings.DefaultProvider, new SettingsStore(path).Load().Provider);
    }

    [Fact]
    public void ExternalAppResolverSearchesConfiguredPathThenRunningProcessThenFolders()
    {
        var root = Path.Combine(_folder.FullName, "app");
        var inRoot = Path.Combine(root, "OrderWin.exe");
        var running = Path.Combine(_folder.FullName, "running", "order_win.exe");
        var onDisk = new HashSet<string> { inRoot, running, "/apps/order.exe" };

        // The arguments are configured path, exe name, base folder, running-process lookup and
        // file-exists check. A quoted configured path is found with its quotes removed.
        Assert.Equal("/apps/order.exe", ExternalAppResolver.Resolve("\"/apps/order.exe\"", null, root, null, onDisk.Contains));
        // A stale configured path lends its file name to the search of the folders.
        Assert.Equal(inRoot, ExternalAppResolver.Resolve("/gone/OrderWin.exe", null, root, null, onDisk.Contains));
        // The running process's path is used once the check confirms that the file exists.
        Assert.Equal(running, ExternalAppResolver.Resolve(null, "order_win", root, _ => running, onDisk.Contains));
        // A running path that does not exist, with no file in the folders, gives null.
        Assert.Null(ExternalAppResolver.Resolve(null, "pos", root, _ => "/gone/pos.exe", _ => false));
    }

    [Fact]
    public void SelfInstallHappensOnlyOutsideTheInstallFolderUnlessAskedFor()
    {
        var installExe = SelfInstallPaths.GetDefaultInstallExePath();
        var otherInInstallFolder = Path.Combine(SelfInstallPaths.GetDefaultInstallDirectory(), "Old.exe");
        var downloaded = Path.Combine(_folder.FullName, SelfInstallPaths.ExeFileName);

        Assert.True(SelfInstallPaths.ShouldSelfInstall(downloaded, installExe, null));
        // Flags match regardless of case, so "--PORTABLE" blocks the install.
        Assert.False(SelfInstallPaths.ShouldSelfInstall(downloaded, installExe, new[] { "--PORTABLE" }));
        Assert.False(SelfInstallPaths.ShouldSelfInstall(installExe, installExe, new[] { "--install" }));
        // An exe already in the install folder does not install itself unless "--install" is
        // given.
        Assert.False(SelfInstallPaths.ShouldSelfInstall(otherInInstallFolder, installExe, null));
        Assert.True(SelfInstallPaths.ShouldSelfInstall(otherInInstallFolder, installExe, new[] { "--install" }));
    }
}
