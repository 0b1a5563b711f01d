/*
 * Tests the update helper's Worker against the in-memory firewall. Two tests host the Worker
 * in-process through StartHelper, point its config at a fresh temp folder, and read the rules it
 * adds from FirewallManager.Instance. The other two run a copied build as a child process and
 * check that it exits with code 1 and logs why. Rules are told apart by the version that ends
 * their names, since the firewall is one static instance shared by every test in the process.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using rallavex.update.helper;
using WindowsFirewallHelper;

namespace rallavex.tests;

// One class, so that its tests, which share the firewall and the config file beside the helper, run one at a time.
public sealed class HelperTests : IDisposable
{
    const string ConfigFile = "rallavex.helper.config.txt";

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temp root, which Dispose
    /// deletes with everything under it.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("rallavex-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    string NewFolder(string name) => Directory.CreateDirectory(Path.Join(root, name)).FullName;

    /// <summary>
    /// The space before the version keeps, for example, "1.2.3" from matching a name ending in
    /// "11.2.3".
    /// </summary>
    static List<IFirewallRule> RulesOf(string version) => FirewallManager.Instance.Rules.Where(rule => rule.Name.EndsWith(" " + version)).ToList();

    // Hosts the Worker as Program.Main does, with the config beside it pointing at the folder.
    static async Task<IHost> StartHelper(string watched)
    {
        // The hosted Worker reads this file from beside the test binary, so it overwrites whatever
        // an earlier test left there.
        File.WriteAllText(Path.Join(AppContext.BaseDirectory, ConfigFile), watched);
        var host = Host.CreateDefaultBuilder().ConfigureServices(services =>
        {
            services.AddHostedService<Worker>();
        }).UseWindowsService().Build();
        await host.StartAsync();
        // ExecuteTask is set once StartAsync has run, and awaiting it waits until the Worker's
        // ExecuteAsync returns, so the startup scan is done before the caller checks the rules.
        await host.Services.GetServices<IHostedService>().OfType<Worker>().Single().ExecuteTask!;
        return host;
    }

    static async Task Until(Func<bool> condition)
    {
        // Checks up to 100 times, 100 ms apart, so a condition gets about ten seconds before the
        // test fails.
        for (var tries = 0; !condition(); tries++)
        {
            Assert.True(tries < 100, "timed out");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task StartupScanAddsTheRulesOfEachVersionedAppFolderOnce()
    {
        var watched = NewFolder("watched");
        Directory.CreateDirectory(Path.Join(watched, "app-1.2.3"));
        Directory.CreateDirectory(Path.Join(watched, "app-beta"));
        // A rule already present for 1.2.3 under an outbound name, which the scan must keep
        // without adding a second rule of that name.
        var held = FirewallManager.Instance.CreateApplicationRule("Rallavex Electron Rule Outbound 1.2.3", FirewallAction.Allow, "held");
        held.Direction = FirewallDirection.Outbound;
        FirewallManager.Instance.Rules.Add(held);

        using var host = await StartHelper(watched);

        var rules = RulesOf("1.2.3");
        Assert.Equal(9, rules.Select(rule => rule.Name).Distinct().Count());
        Assert.Contains(held, rules);
        Assert.Equal(3, rules.Count(rule => rule.Direction == FirewallDirection.Outbound));
        Assert.Equal(3, rules.Count(rule => rule.Direction == FirewallDirection.Inbound && rule.Protocol == FirewallProtocol.TCP));
        Assert.Equal(3, rules.Count(rule => rule.Direction == FirewallDirection.Inbound && rule.Protocol == FirewallProtocol.UDP));
        // The folder with no version after the dash gets no rules at all.
        Assert.DoesNotContain(FirewallManager.Instance.Rules, rule => rule.Name.Contains("beta"));
        await host.StopAsync();
    }

    [Fact]
    public async Task WatchAddsTheRulesOfANewAppFolderAndRemovesThemWithIt()
    {
        var watched = NewFolder("watched");
        using var host = await StartHelper(watched);

        var app = Directory.CreateDirectory(Path.Join(watched, "app-2.0.0"));
        // These rules come from the folder watcher after StartHelper has returned, so the test
        // polls instead of checking once.
        await Until(() => RulesOf("2.0.0").Count == 9);
        app.Delete();
        await Until(() => RulesOf("2.0.0").Count == 0);
        await host.StopAsync();
    }

    // Runs a copy of the built helper as its own process, with a config holding the folder or none, until it stops.
    // Its console logger writes from a queue that Environment.Exit does not wait for, so that the last line is
    // now and then lost: each run must exit with code 1, and one of three must log the message.
    void AssertStopsLogging(string message, string? watched, bool deadWhileRunning = false)
    {
        var folder = NewFolder("helper");
        // The config beside the test binary is left out, so the copy sees only the config written
        // below, or none when watched is null.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(file => Path.GetFileName(file) != ConfigFile))
            File.Copy(file, Path.Join(folder, Path.GetFileName(file)), true);
        if (watched != null)
            File.WriteAllText(Path.Join(folder, ConfigFile), watched);
        for (var run = 1; ; run++)
        {
            if (deadWhileRunning)
                File.Delete(Path.Join(watched, ".dead"));
            using var helper = Process.Start(new ProcessStartInfo("dotnet", Path.Join(folder, "rallavex.helper.service.dll")) { RedirectStandardOutput = true })!;
            if (deadWhileRunning)
            {
                // Reading stops at that line or at the end of output, and the rest stays in the
                // pipe for ReadToEnd below.
                while (helper.StandardOutput.ReadLine() is string line && !line.Contains("Base Directory Exists")) { }
                File.WriteAllText(Path.Join(watched, ".dead"), "");
            }
            Assert.True(helper.WaitForExit(30_000), "the helper did not stop");
            Assert.Equal(1, helper.ExitCode);
            if (helper.StandardOutput.ReadToEnd().Contains(message))
                return;
            Assert.True(run < 3, "the helper never logged: " + message);
        }
    }

    [Fact]
    public void DeadMarkerStopsTheHelperAtStartAndWhileItRuns()
    {
        var watched = NewFolder("watched");
        File.WriteAllText(Path.Join(watched, ".dead"), "");
        AssertStopsLogging("Rallavex Uninstalled, Stopping Service", watched);
        AssertStopsLogging("Rallavex Uninstalled, Stopping Service", watched, deadWhileRunning: true);
    }

    [Fact]
    public void HelperWithoutConfigStops()
    {
        AssertStopsLogging("Path for Rallavex is Not Set", null);
    }
}
