using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// <summary>
/// Runs Utility.exe under mono as its users do, with the stand-ins of stubs/windows first on PATH,
/// Mono's registry in a temporary folder, downloads sent to a closed loopback port and, unless a test says
/// otherwise, the service manager's stand-in (stubs/ServiceProcess) on MONO_PATH.
/// </summary>
public class UtilityTests : IDisposable
{
    private static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Resolved from the test output folder four levels up, so changing how deep that folder sits
    /// breaks these paths.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(Built, "..", "..", "..", "..", "stubs", "windows"));
    private static readonly string ServiceManager = Path.GetFullPath(Path.Combine(Built, "..", "..", "..", "..", "stubs", "ServiceProcess", "bin", "Debug", "net48"));
    private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    /// <summary>
    /// Key folder of the ENConnector service in the registry under MONO_REGISTRY_PATH; its values
    /// live in values.xml.
    /// </summary>
    private string ServiceKey => Path.Combine(root, "registry", "LocalMachine", "system", "currentcontrolset", "services", "enconnector");

    private string Folder(string name, params string[] files)
    {
        string folder = Path.Combine(root, name);
        Directory.CreateDirectory(folder);
        foreach (string file in files)
        {
            // Files come from the build output when present, otherwise from the stubs. Stubs are
            // marked executable so they can run as commands found on PATH.
            string from = Path.Combine(File.Exists(Path.Combine(Built, file)) ? Built : Stubs, file);
            File.Copy(from, Path.Combine(folder, file));
            if (from.StartsWith(Stubs)) Process.Start("chmod", "+x \"" + Path.Combine(folder, file) + "\"").WaitForExit();
        }
        return folder;
    }

    private void RegisterService(string installFolder)
    {
        Directory.CreateDirectory(ServiceKey);
        // ImagePath tells Utility.exe where the service is installed.
        File.WriteAllText(Path.Combine(ServiceKey, "values.xml"), "<values><value name=\"ImagePath\" type=\"string\">"
            + Path.Combine(installFolder, "ENConnector.exe") + "</value></values>");
    }

    private bool ServiceRunning()
    {
        string values = Path.Combine(ServiceKey, "values.xml");
        // The service counts as running once values.xml holds an element whose text is Running.
        return File.Exists(values) && File.ReadAllText(values).Contains(">Running<");
    }

    private Process Start(string folder, string argument, bool withServiceManager)
    {
        // The port is freed right away, so nothing listens there. Any download through the proxy
        // fails at once with "Connection refused".
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        ProcessStartInfo start = new ProcessStartInfo("mono", "Utility.exe " + argument)
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // ':' is the Unix PATH separator. The stubs go first so they shadow commands of the same
        // name.
        start.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
        start.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + closedPort;
        if (withServiceManager) start.EnvironmentVariables["MONO_PATH"] = ServiceManager;
        return Process.Start(start);
    }

    private string Run(string folder, string argument, bool withServiceManager = true)
    {
        using (Process process = Start(folder, argument, withServiceManager))
        {
            // Both streams are read at once so neither pipe fills up and blocks the child.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEndAsync();
            // After 60 seconds the process is killed, and whatever was read until then is
            // returned.
            if (!output.Wait(60000)) process.Kill();
            return output.Result + error.Result;
        }
    }

    [Fact]
    public void UpdateAndRestartServiceNeedTheServiceInstalled()
    {
        string download = Folder("download", "Utility.exe", "TcpComm.dll");
        // Both /update and /restartservice need the service key, written by RegisterService.
        Assert.Contains("Fatal exception: The ENConnector service is not installed.", Run(download, "/update"));
        Assert.Contains("The ENConnector service is not installed.", Run(download, "/restartservice"));
    }

    [Fact]
    public void UpdateFromADownloadFolderUnpacksIntoTheUpdateFolderAndRelaunches()
    {
        string install = Folder("install", "TcpComm.dll");
        RegisterService(install);
        string download = Folder("download", "Utility.exe", "TcpComm.dll", "unzip.exe");
        using (ZipArchive zip = ZipFile.Open(Path.Combine(download, "update.zip"), ZipArchiveMode.Create))
        {
            // utility.exe from the package ends up in the install folder, not the update folder;
            // ENConnector.exe stays in the update folder.
            zip.CreateEntryFromFile(Path.Combine(Built, "Utility.exe"), "utility.exe");
            zip.CreateEntry("ENConnector.exe");
        }
        string output = Run(download, "/update");
        string update = Path.Combine(install, "update\\");
        Assert.True(File.Exists(Path.Combine(update, "update.zip")), output);
        Assert.True(File.Exists(Path.Combine(update, "ENConnector.exe")), output);
        Assert.False(File.Exists(Path.Combine(update, "utility.exe")), output);
        Assert.True(File.Exists(Path.Combine(install, "utility.exe")), output);
        Assert.True(File.Exists(Path.Combine(install, "unzip.exe")), output);
        Assert.Contains("We're in the service install folder.", output);
        Assert.Contains("Updating security on the target folder...", output);
    }

    [Fact]
    public void UpdateWithoutPackageOrDownloadSaysSo()
    {
        RegisterService(Folder("install"));
        string output = Run(Folder("download", "Utility.exe", "TcpComm.dll"), "/update");
        // There is no update.zip, and the download fails through the closed proxy port.
        Assert.Contains("The downloaded update.zip file could not be found, and could not be downloaded.", output);
        Assert.Contains("Connection refused", output);
    }

    [Fact]
    public void QuietSetupInstallsAndRegistersTheService()
    {
        string setup = Folder("setup", "Utility.exe", "TcpComm.dll", "ENConnectorSetup.exe", "ENConnectorSetup.msi");
        File.WriteAllText(Path.Combine(setup, "config.ini"), "psk=the key");
        // Without the service manager's stand-in: the /dosetup that it starts would end in a message box whose id no test has.
        string output = Run(setup, "/doquietsetup", false);
        // Setup creates exactly one subfolder, which becomes the install folder.
        string install = Assert.Single(Directory.GetDirectories(setup));
        Assert.True(File.Exists(Path.Combine(install, "ENConnector.exe")), output);
        Assert.Equal("psk=the key", File.ReadAllText(Path.Combine(install, "config.ini")));
        Assert.Contains("We're in some random folder!", output);
    }

    [Fact]
    public void RestartServiceStopsAndStartsTheService()
    {
        RegisterService(Folder("install"));
        string output = Run(Folder("download", "Utility.exe", "TcpComm.dll"), "/restartservice");
        // "Stopped" must be present (index at least 0) and come no later than "Running".
        Assert.InRange(output.IndexOf("ENConnector is Stopped."), 0, output.IndexOf("ENConnector is Running."));
        Assert.True(ServiceRunning(), output);
    }

    [Fact]
    public void SetupInstallsAndLeavesTheServiceRunning()
    {
        string setup = Folder("setup", "Utility.exe", "TcpComm.dll", "ENConnectorSetup.exe", "ENConnectorSetup.msi");
        File.WriteAllText(Path.Combine(setup, "config.ini"), "psk=the key");
        using (Process process = Start(setup, "/dosetup", true))
        {
            DateTime until = DateTime.Now.AddSeconds(60);
            while (!ServiceRunning() && !process.HasExited && DateTime.Now < until) Thread.Sleep(100);
            if (!process.HasExited) process.Kill();
        }
        Assert.True(ServiceRunning());
    }

    public void Dispose()
    {
        Directory.Delete(root, true);
    }
}
