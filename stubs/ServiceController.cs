// Stand-in for the Windows service manager: the part of System.ServiceProcess.ServiceController that the
// installer calls, compiled into it off Windows. A service is a folder under $WINDOWS_SERVICES_DIR
// (default ~/.windows-services), registered by advapi32.c; its process id and log are kept there.
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess;

public enum ServiceControllerStatus { Stopped, StopPending, Running }

public class ServiceController : IDisposable
{
    private readonly string _folder;

    public ServiceController(string name)
    {
        var store = Environment.GetEnvironmentVariable("WINDOWS_SERVICES_DIR")
            ?? Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".windows-services");
        _folder = Path.Join(store, name);
    }

    private string PidFile => Path.Join(_folder, "pid");

    public ServiceControllerStatus Status
    {
        get
        {
            if (!Directory.Exists(_folder))
                throw new InvalidOperationException($"Service {Path.GetFileName(_folder)} was not found.");
            return File.Exists(PidFile) && Lives(int.Parse(File.ReadAllText(PidFile)))
                ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        }
    }

    // A process lives until it has exited; one that has but is not yet reaped shows as a zombie.
    private static bool Lives(int pid)
    {
        try
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            return stat[stat.LastIndexOf(')') + 2] != 'Z';
        }
        catch (IOException)
        {
            return false;
        }
    }

    // Starts the registered binary in a process of its own that outlives the caller, its output appended to its log.
    public void Start()
    {
        if (Status == ServiceControllerStatus.Running)
            throw new InvalidOperationException($"Service {Path.GetFileName(_folder)} is already running.");
        var binary = File.ReadAllText(Path.Join(_folder, "binpath")).Trim('"');
        var start = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
        start.ArgumentList.Add("-c");
        start.ArgumentList.Add("exec \"$0\" >> \"$1\" 2>&1 < /dev/null");
        start.ArgumentList.Add(binary);
        start.ArgumentList.Add(Path.Join(_folder, "log"));
        using var process = Process.Start(start)!;
        File.WriteAllText(PidFile, process.Id.ToString());
    }

    public void Stop()
    {
        Process.GetProcessById(int.Parse(File.ReadAllText(PidFile))).Kill();
    }

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (Status != desiredStatus)
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"Service {Path.GetFileName(_folder)} did not reach {desiredStatus}.");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
    }
}
