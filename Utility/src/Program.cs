/*
 * Reads command-line switches and, for each recognized one, runs an update, a service restart or
 * an install flow. Without arguments it behaves as if "/update" had been passed. An update runs
 * DoUpdate on a separate thread while the main thread polls the updater's complete flag. The setup
 * flow checks for install files beside this executable and runs the setup executable. When a
 * config.ini is present, it also copies that file into a fixed install folder, checks the folder
 * and restarts the service through Updater.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using TcpComm.Utilities;

namespace Utility
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]

        static void Main(string[] args)
        {
            // An empty argument list falls back to the update switch, so starting the program with
            // no arguments performs an update.
            if (args.Length == 0)
            {
                args = new string[] { "/update" };
            }
            if (args.Length == 0)
            {
                Application.Exit();
                return;
            }
            // Each argument is lowercased and compared against all four switches, so "/UPDATE"
            // matches too. Several switches run in the order given; for example, "/update
            // /restartservice" updates first and then restarts.
            foreach (string arg in args)
            {
                if (arg.ToLower().Equals("/update"))
                {
                    try
                    {
                        Updater updater = new Updater();
                        new Thread(new ThreadStart(updater.DoUpdate)).Start();
                        // Main blocks here until the worker thread sets complete. The surrounding
                        // catch covers only creating the updater and starting the thread, not work
                        // done on that thread.
                        while (!updater.complete)
                        {
                            Thread.Sleep(1);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Fatal exception: " + ex.Message);
                        Console.WriteLine("Update aborted.");
                    }
                }
                if (arg.ToLower().Equals("/restartservice"))
                {
                    // Runs only Updater's restart step, without calling DoUpdate first.
                    Updater updater = new Updater();
                    updater.RestartService(false);
                }
                // The quiet variant only launches a hidden child process with "/dosetup" and
                // returns, so this process does not wait for installation to finish.
                if (arg.ToLower().Equals("/doquietsetup"))
                {
                    Setup setup = new Setup();
                    setup.StartQuiet();
                    Application.Exit();
                }
                if (arg.ToLower().Equals("/dosetup"))
                {
                    Setup setup = new Setup();
                    setup.Start();
                    Application.Exit();
                }
            }
        }

        /// <summary>
        /// The process field holds whichever child process was started last by Start or StartQuiet.
        /// </summary>
        private class Setup
        {
            private string installerPath;
            private Process process;
            public void Start()
            {
                // Only the top level of this executable's folder is scanned. Matching uses
                // Contains on lowercased names, so a file named "old-enconnectorsetup.exe.bak"
                // also counts as the setup executable.
                string[] files = Directory.GetFiles(Path.GetDirectoryName(Application.ExecutablePath));
                string installFolder = "C:\\Program Files (x86)\\Galnevo Industries LLC\\Extended Networking\\Connector";
                string configIniPath = "";
                bool foundExe = false;
                bool foundMsi = false;
                bool foundConfigIni = false;
                foreach (string file in files)
                {
                    if (Path.GetFileName(file).ToLower().Contains("enconnectorsetup.exe"))
                    {
                        foundExe = true;
                    }
                    if (Path.GetFileName(file).ToLower().Contains("enconnectorsetup.msi"))
                    {
                        foundMsi = true;
                    }
                    // If several names contain "config.ini", the last one returned by the scan is
                    // the one copied.
                    if (Path.GetFileName(file).ToLower().Contains("config.ini"))
                    {
                        configIniPath = file;
                        foundConfigIni = true;
                    }
                }
                // The setup executable and the package are both required. config.ini is optional
                // and decides between the passive-and-verify mode and the plain interactive
                // install.
                if (!foundExe || !foundMsi)
                {
                    MessageBox.Show("Galnevo Industries LLC Connector could not be set up. Some of the required install files are missing!", "Connector Setup Failed", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    Application.Exit();
                    return;
                }
                // The folder is created in advance only when a config.ini will be copied into it.
                if (foundConfigIni && !Directory.Exists(installFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(installFolder);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("The install directory could not be created. The error returned is: " + ex.Message, "Connector Setup Failed", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        Application.Exit();
                        return;
                    }
                }
                try
                {
                    process = new Process();
                    process.StartInfo = new ProcessStartInfo
                    {
                        FileName = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ENConnectorSetup.exe")
                    };
                    // With config.ini, setup runs passively and is awaited, so the copy happens
                    // after installation. Without it, setup runs interactively and is not awaited,
                    // and the method goes straight to exit.
                    if (foundConfigIni)
                    {
                        process.StartInfo.Arguments = "/passive";
                    }
                    process.Start();
                    if (foundConfigIni)
                    {
                        process.WaitForExit();
                    }
                }
                catch (Exception ex)
                {
                    // A launch failure does not return, so with config.ini present the copy and
                    // the check below still run.
                    MessageBox.Show("Install failed! The utility.exe could not be started. The error returned is: " + ex.Message, "Connector Setup", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                if (foundConfigIni)
                {
                    try
                    {
                        // The overwrite flag replaces any config.ini already in the install
                        // folder.
                        File.Copy(configIniPath, Path.Combine(installFolder, "config.ini"), true);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("The included configuration file could not be copied to the install folder. The error returned is: " + ex.Message, "Connector Setup failed", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        Application.Exit();
                        return;
                    }
                    // The flags are reused to check the install folder. The name
                    // "enconnectorsetup.exe" does not contain "enconnector.exe", so only the
                    // installed executable satisfies the first check.
                    foundExe = false;
                    foundConfigIni = false;
                    files = Directory.GetFiles(installFolder);
                    foreach (string file in files)
                    {
                        if (Path.GetFileName(file).ToLower().Contains("enconnector.exe"))
                        {
                            foundExe = true;
                        }
                        if (Path.GetFileName(file).ToLower().Contains("config.ini"))
                        {
                            foundConfigIni = true;
                        }
                    }
                    if (foundExe & foundConfigIni)
                    {
                        // The service is restarted only after both files are confirmed present.
                        Updater updater = new Updater();
                        updater.RestartService(false);
                        MessageBox.Show("Galnevo Industries LLC Extended Networking Connector installed successfully.", "Connector Setup", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                    else
                    {
                        MessageBox.Show("There was a problem installing the connector, and not all of the required files were installed. Please contact your IT Support Personall.", "Connector Setup", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                }
                Application.Exit();
            }

            /// <summary>
            /// Relaunches this same executable with "/dosetup" and a hidden window, so Start runs
            /// in the child process while this one exits right away.
            /// </summary>
            public void StartQuiet()
            {
                try
                {
                    process = new Process();
                    process.StartInfo = new ProcessStartInfo
                    {
                        CreateNoWindow = true,
                        FileName = Application.ExecutablePath,
                        Arguments = "/dosetup",
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    process.Start();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Install failed! The utility.exe could not be started. The error returned is: " + ex.Message, "Connector Setup", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                Application.Exit();
            }
        }
    }
}
