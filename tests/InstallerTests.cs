/*
 * Runs the built installer as a child process against a throwaway home folder, then checks what it
 * leaves behind: config files, service entries under .windows-services, and whether the registered
 * process is alive. Each test places service files in DataFolder, calls Install, and reads the
 * results through Registered and ProcessOf. Dispose kills every process named in a pid file before
 * deleting the home folder. The four tests cover a first install, a rerun, an upgrade from service
 * file 1 to 2, and a missing service file.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace rallavex.tests;

// Each test runs the built installer in a home folder of its own, and stops the services that it started.
// Off Windows the Program Files path is empty, so the installer copies the service file into rallavex/ in that folder.
[UnsupportedOSPlatform("windows")]
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own home folder and service store.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory("rallavex-home-").FullName;

    string DataFolder => Path.Join(home, "Documents", "rallavex");

    string Services => Path.Join(home, ".windows-services");

    public InstallerTests()
    {
        Directory.CreateDirectory(DataFolder);
        Directory.CreateDirectory(Path.Join(home, ".local", "share"));
    }

    public void Dispose()
    {
        // The store is absent when the installer registered nothing; the empty collection then
        // skips the loop.
        foreach (var pidFile in Directory.Exists(Services) ? Directory.GetFiles(Services, "pid", SearchOption.AllDirectories) : [])
        {
            // GetProcessById throws ArgumentException when no process has that id, for example one
            // the installer already stopped.
            try { Process.GetProcessById(int.Parse(File.ReadAllText(pidFile))).Kill(); }
            catch (ArgumentException) { }
        }
        // Runs after the kills, so no sleeping service outlives the test.
        Directory.Delete(home, true);
    }

    // A service file: a small program that keeps running.
    string AddServiceFile(string name)
    {
        var path = Path.Join(DataFolder, name);
        File.WriteAllText(path, "#!/bin/sh\nexec sleep 300\n");
        // Mode 0700 lets the stub's /bin/sh wrapper exec the file directly.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    string Install(int exitCode = 0)
    {
        var start = new ProcessStartInfo(Path.Join(AppContext.BaseDirectory, "rallavex.helper.installer")) { RedirectStandardOutput = true, WorkingDirectory = home };
        start.Environment["HOME"] = home;
        // Without these variables, the installer's paths fall back to HOME; an unset
        // WINDOWS_SERVICES_DIR resolves to home/.windows-services, which is exactly Services.
        start.Environment.Remove("XDG_DATA_HOME");
        start.Environment.Remove("XDG_CONFIG_HOME");
        start.Environment.Remove("WINDOWS_SERVICES_DIR");
        using var installer = Process.Start(start)!;
        // Reading all output before WaitForExit keeps a full pipe from blocking the installer.
        var output = installer.StandardOutput.ReadToEnd();
        installer.WaitForExit();
        Assert.Equal(exitCode, installer.ExitCode);
        return output;
    }

    string Registered(string service, string entry) => File.ReadAllText(Path.Join(Services, service, entry));

    /// <summary>
    /// Reads the pid file that the stub's Start writes.
    /// </summary>
    Process ProcessOf(string service) => Process.GetProcessById(int.Parse(Registered(service, "pid")));

    [Fact]
    public void InstallRegistersAndStartsTheServiceFile()
    {
        AddServiceFile("rallavex.helper.service.1.exe");

        var output = Install();

        Assert.Equal(Path.Join(home, ".local", "share", "rallavex"), File.ReadAllText(Path.Join(DataFolder, "rallavex.helper.config.txt")));
        Assert.Equal("Rallavex Update Helper Service", Registered("rallavex.helper.service.1", "display"));
        Assert.Equal("2", Registered("rallavex.helper.service.1", "start"));
        // The service runs a copy that the user's own programs cannot change, with its config beside it.
        Assert.Equal($"\"{Path.Join(home, "rallavex", "rallavex.helper.service.1.exe")}\"", Registered("rallavex.helper.service.1", "binpath"));
        Assert.Equal(Path.Join(home, ".local", "share", "rallavex"), File.ReadAllText(Path.Join(home, "rallavex", "rallavex.helper.config.txt")));
        Assert.Equal("Firewall Rule Management For Rallavex Updates", Registered("rallavex.helper.service.1", "description"));
        Assert.False(ProcessOf("rallavex.helper.service.1").HasExited);
        Assert.Contains("Running.", output);
    }

    [Fact]
    public void RerunLeavesTheRunningServiceRunning()
    {
        AddServiceFile("rallavex.helper.service.1.exe");
        Install();
        var running = ProcessOf("rallavex.helper.service.1");

        Assert.Contains("Running.", Install());
        // An unchanged id shows the rerun did not restart the service.
        Assert.Equal(running.Id, ProcessOf("rallavex.helper.service.1").Id);
        Assert.False(running.HasExited);
    }

    [Fact]
    public void UpgradeStopsAndDeletesTheOlderServiceThenStartsTheNewer()
    {
        AddServiceFile("rallavex.helper.service.1.exe");
        Install();
        var older = ProcessOf("rallavex.helper.service.1");
        AddServiceFile("rallavex.helper.service.2.exe");

        var output = Install();

        Assert.Contains("Deleted.", output);
        // Allows up to 10,000 ms for the stopped older process to exit.
        Assert.True(older.WaitForExit(10_000));
        Assert.Equal(["rallavex.helper.service.2"], Directory.GetDirectories(Services).Select(Path.GetFileName));
        Assert.False(ProcessOf("rallavex.helper.service.2").HasExited);
        Assert.Contains("Running.", output);
    }

    [Fact]
    public void InstallWithoutServiceFileRegistersNothing()
    {
        Assert.Contains("Cannot Find Service File", Install(exitCode: 1));
        // Passes whether the store was never created or is empty.
        Assert.False(Directory.Exists(Services) && Directory.EnumerateFileSystemEntries(Services).Any());
    }
}
