/*
 * Installs or updates a Windows service from the matching executable in Documents\rallavex whose
 * name sorts last. Main picks that file by name comparison and stops and deletes the services
 * named after every other matching file. It then copies the chosen file into Program
 * Files\rallavex, registers it as an auto-start service through advapi32 P/Invoke and starts it
 * with ServiceController. The static serviceFile and oldServiceFiles fields carry the scan result
 * from Main into CreateAndConfigureService, so the scan must run first. Each service's name is its
 * executable's file name without extension.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;

class Program
{
    // ── Settings ──────────────────────────────────────────────────────────────
    const string SVC_DISPLAY     = "Rallavex Update Helper Service";
    const string SVC_DESCRIPTION = "Firewall Rule Management For Rallavex Updates";
    /// <summary>
    /// Shared limit of 10 seconds for waiting on both the stop of an old service and the start of
    /// the new one; ServiceController.WaitForStatus throws when it runs out.
    /// </summary>
    const int    TIMEOUT_MS      = 10_000;

    /// <summary>
    /// Set by the scan in Main, then swapped for the copy under Program Files; null means no
    /// matching executable was found, which makes Main return 1.
    /// </summary>
    static FileInfo? serviceFile = null;
    /// <summary>
    /// Every matching executable other than the chosen one; each one's name without extension is
    /// treated as a service to stop and delete.
    /// </summary>
    static List<FileInfo> oldServiceFiles = [];

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint OpenSCManager(string? machineName, string? databaseName, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint CreateService(
        nint hSCManager, string serviceName, string displayName,
        uint desiredAccess, uint serviceType, uint startType, uint errorControl,
        string binaryPathName, string? loadOrderGroup, nint tagId,
        string? dependencies, string? serviceStartName, string? password);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint OpenService(nint hSCManager, string serviceName, uint access);

    /// <summary>
    /// Mirrors the Win32 SERVICE_DESCRIPTION structure, a single string, passed by reference with
    /// info level SERVICE_CONFIG_DESCRIPTION.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    struct ServiceDescription { public string lpDescription; }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool ChangeServiceConfig2(nint hService, uint infoLevel, ref ServiceDescription desc);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool DeleteService(nint hService);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool CloseServiceHandle(nint hSCObject);

    /// <summary>
    /// Standard Win32 access, service type, start type and error-control values passed to the SCM
    /// calls below.
    /// </summary>
    const uint SC_MANAGER_ALL_ACCESS     = 0xF003F;
    const uint SERVICE_ALL_ACCESS        = 0xF01FF;
    const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
    const uint SERVICE_AUTO_START        = 0x00000002;
    const uint SERVICE_ERROR_NORMAL      = 0x00000001;
    const uint SERVICE_CONFIG_DESCRIPTION = 0x00000001;

    static int Main(string[] args)
    {
        Console.WriteLine("Creating service ...");

        // 1. Save config txt to data directory
        var dataDirectory = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "rallavex");
        var updateDirectory = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "rallavex");
        // The config file's text is the LocalApplicationData\rallavex path itself; it is saved as
        // rallavex.helper.config.txt in Documents\rallavex, creating that folder if needed.
        SaveTextFile("rallavex.helper.config", dataDirectory, "txt", updateDirectory);

        // 2. Walk the program directory to find old and new service exe files
        var helperServiceDir = new DirectoryInfo(dataDirectory);
        // SaveTextFile has just created this folder unless that failed; with no matching files
        // here serviceFile stays null and Main ends returning 1.
        if (helperServiceDir.Exists)
        {
            foreach (var fileInfo in helperServiceDir.GetFiles())
            {
                Console.WriteLine("Found File: " + fileInfo.Name);
                if (fileInfo.Name.StartsWith("rallavex.helper.service"))
                {
                    Console.WriteLine("Found File is a Service File: " + fileInfo.Name);
                    // no service file -- add this one
                    if (serviceFile == null)
                    {
                        Console.WriteLine("Added as Service File 1: " + fileInfo.Name);
                        serviceFile = fileInfo;
                    }
                    // services file already exists
                    // need to make sure the newer one is added
                    else if (string.Compare(serviceFile.Name, fileInfo.Name) < 0)
                    {
                        Console.WriteLine("Added as Service File 2: " + fileInfo.Name);
                        // service file -- being replaced -- move to old
                        oldServiceFiles.Add(serviceFile);
                        // make the new file the service file
                        serviceFile = fileInfo;
                    }
                    else oldServiceFiles.Add(fileInfo);
                }
            }
        }
        
        // 3. Remove the old services
        foreach (var fileInfo in oldServiceFiles)
        {
            // Service names come from file names, so a file whose service was never registered
            // only logs that it was not found.
            StopAndDeleteService(Path.GetFileNameWithoutExtension(fileInfo.Name));
        }

        // 4. Copy the newest service file and its config where only administrators can change them, and run the service from there
        if (serviceFile != null)
        {
            var installDirectory = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "rallavex");
            // Writes the same path text as rallavex.helper.config.txt beside the installed
            // executable.
            SaveTextFile("rallavex.helper.config", installDirectory, "txt", updateDirectory);
            var installedFile = new FileInfo(Path.Join(installDirectory, serviceFile.Name));
            // keep a copy of the same name that is already there: its service may be running it
            serviceFile = installedFile.Exists ? installedFile : serviceFile.CopyTo(installedFile.FullName);
        }

        // 5. Create the service
        CreateAndConfigureService();

        // Exceptions thrown while creating or starting the service are not caught here and end the
        // process instead of returning a code.
        return serviceFile == null ? 1 : 0;
    }
    
    /// <summary>
    /// Create and Configure the Service
    /// </summary>
    static void CreateAndConfigureService()
    {
        if (serviceFile == null)
        {
            Console.Write("Cannot Find Service File");
        }
        else
        {
            // For rallavex.helper.service.2.exe the service name is rallavex.helper.service.2, the
            // same rule StopAndDeleteService relies on.
            var serviceName = Path.GetFileNameWithoutExtension(serviceFile.Name);
            // Open the SCM.
            var hSCManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (hSCManager == nint.Zero)
                throw new Exception($"OpenSCManager failed. Win32 error: {Marshal.GetLastWin32Error()}");
            try
            {
                // The binary path is quoted so spaces in the Program Files path are not read as
                // argument separators. On ERROR_SERVICE_EXISTS the existing registration is left
                // unchanged and hService stays zero.
                var hService = CreateService(hSCManager, serviceName, SVC_DISPLAY,
                    SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, SERVICE_ERROR_NORMAL,
                    $"\"{serviceFile.FullName}\"", null, nint.Zero, null, null, null);
                if (hService == nint.Zero)
                {
                    var err = Marshal.GetLastWin32Error();
                    // ERROR_SERVICE_EXISTS = 1073
                    if (err != 1073)
                        throw new Exception($"CreateService failed. Win32 error: {err}");
                }

                try
                {
                    // Set the service description.
                    var desc = new ServiceDescription { lpDescription = SVC_DESCRIPTION };
                    // The description is applied through the handle and also, by service name,
                    // through sc.exe; neither result can stop the install.
                    ChangeServiceConfig2(hService, SERVICE_CONFIG_DESCRIPTION, ref desc);
                    SetServiceDescription(serviceName, SVC_DESCRIPTION);
                    Console.WriteLine($"  Binary  : {serviceFile.FullName}");
                    Console.WriteLine("  Start   : Automatic (auto-start on reboot)");
                    Console.WriteLine("Service created successfully.");
                }
                finally
                {
                    CloseServiceHandle(hService);
                }
            }
            finally
            {
                CloseServiceHandle(hSCManager);
            }

            // Start it now.
            Console.Write("Starting service now... ");
            using var sc = new ServiceController(serviceName);
            // Start is requested only from Stopped; in any other state, such as StartPending, the
            // code just waits, and WaitForStatus throws if Running is not reached within
            // TIMEOUT_MS.
            if (sc.Status == ServiceControllerStatus.Stopped)
                sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(TIMEOUT_MS));
            Console.WriteLine("Running.");
        }
    }

    /// <summary>
    /// Combines folderName with fileName.extension, creates the folder when missing and overwrites
    /// any existing file; any exception is logged and turned into a false result rather than
    /// thrown.
    /// </summary>
    static public bool SaveTextFile(string fileName, string folderName, string extension, string text)
    {
        try
        {
            var textFileName = Path.Combine(folderName, fileName + "." + extension);
            if (!Directory.Exists(Path.GetDirectoryName(textFileName)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(textFileName)!);
            }
            File.WriteAllText(textFileName, text);
            return true;
        }
        catch (Exception)
        {
            Console.Write($"Unable to save Text file: {fileName}");
            return false;
        }
    }
    
    /// <summary>
    /// Runs sc.exe description with the name and text as separate ArgumentList entries, so .NET
    /// quotes the text's spaces. It waits for exit, prints standard error on a nonzero exit code
    /// and only logs failures, never throwing.
    /// </summary>
    public static void SetServiceDescription(string serviceName, string description)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName               = "sc.exe",
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
            };
            psi.ArgumentList.Add("description");
            psi.ArgumentList.Add(serviceName);
            psi.ArgumentList.Add(description);

            using var process = Process.Start(psi)!;
            process.WaitForExit();

            if (process.ExitCode != 0)
            {
                var error = process.StandardError.ReadToEnd();
                Console.WriteLine($"Error setting description: {error}");
            }
            else
            {
                Console.WriteLine("Service description set successfully.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"An error occurred: {ex.Message}"  );
        }
    }
    
/// <summary>
/// Stops the named service if needed, then deletes its SCM registration; a name the SCM does not
/// know makes the Status read throw InvalidOperationException, caught at the end.
/// </summary>
static void StopAndDeleteService(string name)
{
    Console.WriteLine($"Stopping service '{name}'...");
    try
    {
        using (var sc = new ServiceController(name))
        {
            // A service already in StopPending is not waited on; deletion goes ahead while it
            // finishes stopping.
            if (sc.Status != ServiceControllerStatus.Stopped &&
                sc.Status != ServiceControllerStatus.StopPending)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(TIMEOUT_MS));
                Console.WriteLine("Service stopped.");
            }
            else
            {
                Console.WriteLine("Service was already stopped.");
            }

            Console.Write("Deleting service... ");
            var hSCManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (hSCManager == nint.Zero)
                throw new Exception($"OpenSCManager failed. Win32 error: {Marshal.GetLastWin32Error()}");
            try
            {
                var hService = OpenService(hSCManager, name, SERVICE_ALL_ACCESS);
                // The early return still runs the finally blocks, so the SCM handle is closed and
                // the ServiceController disposed.
                if (hService == nint.Zero)
                {
                    Console.WriteLine("Service does not exist, nothing to delete.");
                    return;
                }
                try
                {
                    // This failure throws a plain Exception, which the InvalidOperationException
                    // handler below does not catch, so it leaves the method.
                    if (!DeleteService(hService))
                        throw new Exception($"DeleteService failed. Win32 error: {Marshal.GetLastWin32Error()}");
                    Console.WriteLine("Deleted.");
                }
                finally { CloseServiceHandle(hService); }
            }
            finally { CloseServiceHandle(hSCManager); }
        }
    }
    catch (InvalidOperationException) // service not found in SCM
    {
        Console.WriteLine("Service not found via ServiceController — may already be unregistered.");
    }
}

}
