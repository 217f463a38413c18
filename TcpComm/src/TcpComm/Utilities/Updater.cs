using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;

namespace TcpComm.Utilities
{
    public class Updater
    {
        private string sourceFolder;
        private string targetFolder;
        private string currentFolder;
        private UpdateStartupState updateStartupState;
        /// <summary>
        /// DoUpdate sets this before every return, on success or failure, so callers can poll it.
        /// </summary>
        public bool complete = false;
        public Updater(string serviceName) { }
        public Updater()
        {
            currentFolder = GetAssemblyPathWithoutFileName();
            Console.WriteLine("currentfolder=" + currentFolder);
            if (GetInstallPathOfService("ENConnector", out targetFolder))
            {
                sourceFolder = targetFolder + "update\\";
                Console.WriteLine("targetFolder=" + targetFolder);
                Console.WriteLine("sourceFolder=" + sourceFolder);
            }
            else
            {
                // On failure servicePath holds an exception message or this literal. Only the
                // literal means the service is not installed.
                if (targetFolder.Equals("Service not found."))
                {
                    throw new Exception("The ENConnector service is not installed.");
                }
                throw new Exception(targetFolder);
            }
            // Comparisons ignore case and surrounding blanks. Both sides end in a backslash.
            if (currentFolder.ToLower().Trim().Equals(targetFolder.ToLower().Trim()))
            {
                updateStartupState = UpdateStartupState.StartingInInstallFolder;
                Console.WriteLine("We're in the service install folder.");
            }
            else if (currentFolder.ToLower().Trim().Equals(sourceFolder.ToLower().Trim()))
            {
                updateStartupState = UpdateStartupState.StartingInUpdateFolder;
                Console.WriteLine("We're in the update folder.");
            }
            else
            {
                updateStartupState = UpdateStartupState.StartingInRandomDownloadFolder;
                Console.WriteLine("We're in some random folder!");
            }
        }

        public static string GetAssemblyPathWithoutFileName()
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            // Removes the file name and keeps the trailing backslash, so the result compares with
            // targetFolder and sourceFolder.
            return executingAssembly.Location.Replace(Path.GetFileName(executingAssembly.Location), "");
        }

        public static bool GetInstallPathOfService(string serviceName, out string servicePath)
        {
            try
            {
                RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Services\\" + serviceName);
                if (serviceKey != null)
                {
                    // Quotes are stripped and the file name removed, keeping the trailing
                    // backslash. For example "C:\Svc\ENConnector.exe" in quotes becomes C:\Svc\. A
                    // missing ImagePath gives null, ToString then throws, and the catch returns
                    // false.
                    servicePath = serviceKey.GetValue("ImagePath").ToString().Replace("\"", "");
                    servicePath = servicePath.Replace(Path.GetFileName(servicePath), "");
                }
                else
                {
                    servicePath = "Service not found.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                servicePath = ex.Message;
                return false;
            }
            return true;
        }

        private void DoRestart()
        {
            // Runs Restart on its own thread so the caller is not held by process start-up.
            new Thread(new ThreadStart(Restart)).Start();
        }

        private void Restart()
        {
            Process process = new Process();
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                FileName = "cmd.exe",
                Arguments = "/C shutdown /r /f /t 1",
                LoadUserProfile = false,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            process.StartInfo = processStartInfo;
            process.Start();
        }

        private void ExecuteCommand(string cmd, bool waitForExitAndEchoStdOut = true)
        {
            Process process = new Process();
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                FileName = "cmd.exe",
                Arguments = "/C " + cmd,
                LoadUserProfile = false,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            if (waitForExitAndEchoStdOut)
            {
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.RedirectStandardError = true;
            }
            process.StartInfo = processStartInfo;
            if (waitForExitAndEchoStdOut)
            {
                process.EnableRaisingEvents = true;
                process.OutputDataReceived += delegate (object sender, DataReceivedEventArgs e)
                {
                    if (e.Data != null)
                    {
                        Console.WriteLine(e.Data);
                    }
                };
                process.ErrorDataReceived += delegate (object sendingProcess, DataReceivedEventArgs e)
                {
                    if (e.Data != null)
                    {
                        Console.WriteLine(e.Data);
                    }
                };
            }
            process.Start();
            if (waitForExitAndEchoStdOut)
            {
                // Both streams are read asynchronously so a full pipe cannot block the child.
                // These calls need Start first.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
            }
        }

        private List<string> GetFilesList(string theFolder, bool recurseSubdirectories = true)
        {
            List<string> files = new List<string>();
            List<string> subdirectories = new List<string>();
            List<string> subdirectoryFiles = new List<string>();
            DirectoryInfo directoryInfo = new DirectoryInfo(theFolder);
            if (!directoryInfo.Exists)
            {
                // Null when the folder is missing or unreadable. Recursion uses the default, so
                // deeper levels always recurse, and unreadable subfolders are skipped.
                return null;
            }
            try
            {
                files.AddRange(Directory.GetFiles(theFolder));
                subdirectories = Directory.GetDirectories(theFolder).ToList();
            }
            catch (Exception)
            {
                return null;
            }
            if (!recurseSubdirectories)
            {
                return files;
            }
            foreach (string subdirectory in subdirectories)
            {
                subdirectoryFiles = GetFilesList(subdirectory);
                if (subdirectoryFiles != null)
                    files.AddRange(subdirectoryFiles);
            }
            return files;
        }

        public static void AddDirectorySecurity(string FileName, string Account, FileSystemRights Rights, AccessControlType ControlType)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(FileName);
            DirectorySecurity accessControl = directoryInfo.GetAccessControl();
            accessControl.AddAccessRule(new FileSystemAccessRule(Account, Rights, ControlType));
            directoryInfo.SetAccessControl(accessControl);
        }

        /// <summary>
        /// Removes only a rule that matches account, rights and control type.
        /// </summary>
        public static void RemoveDirectorySecurity(string FileName, string Account, FileSystemRights Rights, AccessControlType ControlType)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(FileName);
            DirectorySecurity accessControl = directoryInfo.GetAccessControl();
            accessControl.RemoveAccessRule(new FileSystemAccessRule(Account, Rights, ControlType));
            directoryInfo.SetAccessControl(accessControl);
        }

        private bool CopyUpdateFiles(ref string errMsg)
        {
            List<string> filesList = GetFilesList(sourceFolder, false);
            List<string> filesToCopy = new List<string>();
            foreach (string file in filesList)
            {
                // Only top-level files are copied. Packages are left out, and utility.exe is
                // handled separately because it is the running updater.
                if (!file.ToLower().Trim().EndsWith("\\utility.exe") && !file.ToLower().Trim().EndsWith("\\update.zip") && !file.ToLower().Trim().EndsWith("\\update.exe"))
                {
                    filesToCopy.Add(file);
                }
            }
            foreach (string file in filesToCopy)
            {
                try
                {
                    Console.WriteLine("Updating file: " + Path.GetFileName(file));
                    File.Copy(file, Path.Combine(targetFolder, Path.GetFileName(file)), true);
                }
                catch (Exception ex)
                {
                    errMsg = ex.Message;
                    // Stops at the first failed copy. Files already copied stay replaced and their
                    // sources are deleted.
                    return false;
                }
                try
                {
                    // A copied source is deleted, so a rerun copies only what is left. A failed
                    // delete is ignored.
                    File.Delete(file);
                }
                catch (Exception)
                {
                }
            }
            return true;
        }

        public void RestartService(bool restartOnFail = false)
        {
            if (StopService())
            {
                StartService();
                return;
            }
            if (restartOnFail)
            {
                // On request, reboots the whole machine when the service cannot be stopped.
                Restart();
            }
        }

        private bool StopService()
        {
            ServiceController serviceController = new ServiceController("ENConnector");
            TimeSpan timeout = TimeSpan.FromSeconds(10.0);
            try
            {
                // Stop throws if the service is already stopped or stopping. That is ignored, and
                // the wait below checks the outcome.
                serviceController.Stop();
            }
            catch (Exception)
            {
            }
            // WaitForStatus throws a timeout exception if the service is not stopped within 10 s.
            serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            // Processes named ENConnector are killed even after a clean stop, to clear any that
            // linger.
            Process[] processesByName = Process.GetProcessesByName("ENConnector");
            if (processesByName.Length > 0)
            {
                foreach (Process process in processesByName)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            if (!serviceController.Status.Equals(ServiceControllerStatus.Stopped))
            {
                processesByName = Process.GetProcessesByName("ENConnector");
                if (processesByName.Length > 0)
                {
                    foreach (Process process in processesByName)
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                try
                {
                    serviceController.Stop();
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                catch (Exception)
                {
                }
                // Returns false only if ENConnector processes survive the second round of kills.
                processesByName = Process.GetProcessesByName("ENConnector");
                if (processesByName.Length > 0)
                {
                    serviceController.Close();
                    return false;
                }
            }
            serviceController.Close();
            return true;
        }

        private bool DownloadFile(string url, ref string errMsg)
        {
            try
            {
                // An empty url selects the default package. The file is saved in the current
                // directory under the last URL segment, so callers set that directory first.
                url = ((url.Equals("")) ? "http://www.connector-updates.example/update/connector/update.zip" : url);
                string[] urlParts = Regex.Split(url, "/");
                string fileName = urlParts[urlParts.Length - 1];
                WebClient webClient = new WebClient();
                fileName = Path.Combine(Directory.GetCurrentDirectory(), fileName);
                webClient.DownloadFile(url, fileName);
            }
            catch (Exception ex)
            {
                errMsg = ex.Message + Environment.NewLine + ex.InnerException;
                return false;
            }
            // errMsg is overwritten on success too.
            errMsg = "Download complete.";
            return true;
        }

        private void StartService()
        {
            ServiceController serviceController = new ServiceController("ENConnector");
            TimeSpan timeout = TimeSpan.FromSeconds(5.0);
            try
            {
                // Start failures and the 5 s timeout are swallowed, so the caller gets no result.
                serviceController.Start();
                serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (Exception)
            {
            }
            serviceController.Close();
        }

        /// <summary>
        /// Three stages run in turn. A download folder stages the package into the update folder
        /// and launches utility.exe from the install folder. The update folder does the same. The
        /// install folder stops the service, copies files and restarts it.
        /// </summary>
        public void DoUpdate()
        {
            string updatePackage = "";
            if (updateStartupState == UpdateStartupState.StartingInRandomDownloadFolder)
            {
                Console.WriteLine("Verifying updatefolder existance...");
                if (!Directory.Exists(sourceFolder))
                {
                    try
                    {
                        Console.WriteLine("The update folder doesn't exist. Attempting to create it...");
                        Directory.CreateDirectory(sourceFolder);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Could not create the update folder. The error returned is: " + ex.Message);
                        Console.WriteLine("This installer must be run as administrator.");
                        complete = true;
                        return;
                    }
                }
                Console.WriteLine("Looking for the update package...");
                if (File.Exists(Path.Combine(currentFolder, "update.zip")))
                {
                    updatePackage = Path.Combine(currentFolder, "update.zip");
                }
                if (File.Exists(Path.Combine(currentFolder, "update.exe")))
                {
                    updatePackage = Path.Combine(currentFolder, "update.exe");
                }
                // DownloadFile saves into the current directory, so update.zip lands in
                // currentFolder.
                Directory.SetCurrentDirectory(currentFolder);
                string errMsg = "";
                if (updatePackage.Equals(""))
                {
                    Console.WriteLine("Downloading update.zip...");
                    if (!DownloadFile("", ref errMsg))
                    {
                        Console.WriteLine("The downloaded update.zip file could not be found, and could not be downloaded. The error returned is: " + errMsg);
                        Console.WriteLine("This installer must be run as administrator.");
                        complete = true;
                        return;
                    }
                }
                // If both packages are present, this check lets update.zip win over the update.exe
                // chosen above. After a download it picks up the new zip.
                if (File.Exists(Path.Combine(currentFolder, "update.zip")))
                {
                    updatePackage = Path.Combine(currentFolder, "update.zip");
                }
                if (updatePackage.Equals(""))
                {
                    Console.WriteLine("The downloaded update package could not be found. Please download it and run this utility again.");
                    complete = true;
                    return;
                }
                Console.WriteLine("Emptying out the update folder...");
                try
                {
                    // The update folder is emptied so that the package copy below, which does not
                    // overwrite, cannot collide.
                    Directory.SetCurrentDirectory(sourceFolder);
                    List<string> filesList = GetFilesList(sourceFolder, false);
                    foreach (string item in filesList)
                    {
                        try
                        {
                            File.Delete(item);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("The update folder could not be emptied. The error returned is: " + ex.Message);
                            Console.WriteLine("This installer must be run as administrator.");
                            complete = true;
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("The update folder could not be emptied. The error returned is: " + ex.Message);
                    Console.WriteLine("This installer must be run as administrator.");
                    complete = true;
                    return;
                }
                try
                {
                    File.Copy(updatePackage, Path.Combine(sourceFolder, Path.GetFileName(updatePackage)));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Could not copy update files to the update folder. The error returned is: " + ex.Message);
                    Console.WriteLine("This installer must be run as administrator.");
                    complete = true;
                    return;
                }
                if (updatePackage.ToLower().EndsWith(".exe"))
                {
                    Directory.SetCurrentDirectory(sourceFolder);
                    // The closing quote is part of the combined name, so the whole path is quoted.
                    ExecuteCommand("\"" + Path.Combine(sourceFolder, "update.exe\""), waitForExitAndEchoStdOut: false);
                    complete = true;
                }
                else if (updatePackage.ToLower().EndsWith(".zip"))
                {
                    string unzipInCurrentFolder = Path.Combine(currentFolder, "unzip.exe");
                    Directory.SetCurrentDirectory(currentFolder);
                    // unzip.exe must be in this folder or the install folder. Otherwise unzip.zip
                    // is downloaded into currentFolder.
                    if (!File.Exists(unzipInCurrentFolder) && !File.Exists(Path.Combine(targetFolder, "unzip.exe"))
                        && !DownloadFile("http://www.connector-updates.example/update/connector/unzip.zip", ref errMsg))
                    {

                        Console.WriteLine("Could not find or download unzip.exe. without this utility, the update can not continue. The error returned is: " + errMsg);
                        Console.WriteLine("This installer must be run as administrator.");
                        complete = true;
                        return;
                    }
                    if (File.Exists(Path.Combine(currentFolder, "unzip.zip")) && !File.Exists(Path.Combine(targetFolder, "unzip.exe")))
                    {
                        try
                        {
                            // The downloaded unzip.zip is moved into the install folder under the
                            // name unzip.exe.
                            File.Move(Path.Combine(currentFolder, "unzip.zip"), Path.Combine(targetFolder, "unzip.exe"));
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Could not copy update files to the target folder. The error returned is: " + ex.Message);
                            Console.WriteLine("This installer must be run as administrator.");
                            complete = true;
                            return;
                        }
                    }
                    if (File.Exists(unzipInCurrentFolder) && !File.Exists(Path.Combine(targetFolder, "unzip.exe")))
                    {
                        try
                        {
                            File.Move(Path.Combine(currentFolder, "unzip.exe"), Path.Combine(targetFolder, "unzip.exe"));
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Could not copy update files to the target folder. The error returned is: " + ex.Message);
                            Console.WriteLine("This installer must be run as administrator.");
                            complete = true;
                            return;
                        }
                    }
                    if (!File.Exists(Path.Combine(targetFolder, "unzip.exe")))
                    {
                        // errMsg may be empty here if no download was tried.
                        Console.WriteLine("Could not find or download unzip.exe. Without this utility, the update can not continue. The error returned is: " + errMsg);
                        Console.WriteLine("This installer must be run as administrator.");
                        complete = true;
                        return;
                    }
                    Directory.SetCurrentDirectory(sourceFolder);
                    // The current directory is the update folder, so the relative update.zip names
                    // the copied package. This call waits for unzip to finish.
                    ExecuteCommand("\"" + Path.Combine(targetFolder, "unzip.exe") + "\" update.zip");
                    try
                    {
                        // utility.exe goes to the install folder before it is launched, so the new
                        // version runs. Delete failures are ignored, and the install-folder run
                        // retries the delete.
                        File.Copy(Path.Combine(sourceFolder, "utility.exe"), Path.Combine(targetFolder, "utility.exe"), true);
                        Thread.Sleep(500);
                        try
                        {
                            File.Delete(Path.Combine(sourceFolder, "utility.exe"));
                        }
                        catch (Exception)
                        {
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Could not update utility.exe. Without doing this, the update will not complete correctly. The error returned is: " + ex.Message);
                        Console.WriteLine("This installer must be run as administrator.");
                        complete = true;
                        return;
                    }
                    // The pdb is optional, and its copy and delete failures are ignored.
                    if (File.Exists(Path.Combine(sourceFolder, "utility.pdb")))
                    {
                        try
                        {
                            File.Copy(Path.Combine(sourceFolder, "utility.pdb"), Path.Combine(targetFolder, "utility.pdb"), true);
                        }
                        catch (Exception)
                        {
                        }
                        Thread.Sleep(500);
                        try
                        {
                            File.Delete(Path.Combine(sourceFolder, "utility.pdb"));
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // Started from the install folder, the constructor gives the next run
                    // StartingInInstallFolder. It is not awaited, so this process can exit.
                    ExecuteCommand("\"" + Path.Combine(targetFolder, "utility.exe") + "\" /update", waitForExitAndEchoStdOut: false);
                }
                Console.WriteLine("Exiting the application.");
                complete = true;
            }
            else if (updateStartupState == UpdateStartupState.StartingInUpdateFolder)
            {
                Directory.SetCurrentDirectory(sourceFolder);
                bool allFilesPresent = true;
                if (!File.Exists(Path.Combine(sourceFolder, "ENConfigUI.exe")))
                {
                    allFilesPresent = false;
                }
                if (!File.Exists(Path.Combine(sourceFolder, "ENConnector.exe")))
                {
                    allFilesPresent = false;
                }
                if (!File.Exists(Path.Combine(sourceFolder, "TcpComm.dll")))
                {
                    allFilesPresent = false;
                }
                // Windows file names ignore case, so this is the same file as the utility.exe
                // copied below.
                if (!File.Exists(Path.Combine(sourceFolder, "Utility.exe")))
                {
                    allFilesPresent = false;
                }
                if (!allFilesPresent)
                {
                    Console.WriteLine("There are important update files missing. Please download update.zip and try again.");
                    Console.WriteLine("This installer must be run as administrator.");
                    complete = true;
                    return;
                }
                try
                {
                    File.Copy(Path.Combine(sourceFolder, "utility.exe"), Path.Combine(targetFolder, "utility.exe"), true);
                    Thread.Sleep(500);
                    try
                    {
                        File.Delete(Path.Combine(sourceFolder, "utility.exe"));
                    }
                    catch (Exception)
                    {
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Could not update utility.exe. Without doing this, the update will not complete correctly. The error returned is: " + ex.Message);
                    Console.WriteLine("This installer must be run as administrator.");
                    complete = true;
                    return;
                }
                if (File.Exists(Path.Combine(sourceFolder, "utility.pdb")))
                {
                    try
                    {
                        File.Copy(Path.Combine(sourceFolder, "utility.pdb"), Path.Combine(targetFolder, "utility.pdb"), true);
                    }
                    catch (Exception)
                    {
                    }
                    Thread.Sleep(500);
                    try
                    {
                        File.Delete(Path.Combine(sourceFolder, "utility.pdb"));
                    }
                    catch (Exception)
                    {
                    }
                }
                // Not awaited, so this process can quit and release the update folder before the
                // launched run starts copying.
                ExecuteCommand("\"" + Path.Combine(targetFolder, "utility.exe") + "\" /update", waitForExitAndEchoStdOut: false);
                complete = true;
            }
            else
            {
                Console.WriteLine("Verifying the update folder (are we being run from the correct place?).");
                if (!Directory.Exists(sourceFolder))
                {
                    complete = true;
                    Console.WriteLine("Updates files not found.");
                    return;
                }
                string errMsg = "";
                bool copyFailed = false;
                // The update-folder run that launched this one may still be exiting. Deletion is
                // retried every 100 ms for up to 10 s in the background while the update goes on.
                if (File.Exists(Path.Combine(sourceFolder, "utility.exe")))
                {
                    new Thread(delegate ()
                    {
                        DateTime deleteUntil = DateTime.Now.AddSeconds(10.0);
                        while (File.Exists(Path.Combine(sourceFolder, "utility.exe")) && DateTime.Now < deleteUntil)
                        {
                            try
                            {
                                File.Delete(Path.Combine(sourceFolder, "utility.exe"));
                            }
                            catch (Exception)
                            {
                            }
                            Thread.Sleep(100);
                        }
                    }).Start();
                }
                Console.WriteLine("Waiting for calling application to quit...");
                // Gives the launching process one second to exit before the service is stopped.
                Thread.Sleep(1000);
                Console.WriteLine("Stopping the ENConnector Service...");
                if (!StopService())
                {
                    complete = true;
                    Console.WriteLine("Could not stop the ENConnector service. Update failed.");
                    return;
                }
                Console.WriteLine("Updating security on the target folder...");
                // Adds an Allow rule for Everyone with full control on the install folder before
                // the files are copied.
                AddDirectorySecurity(targetFolder, "everyone", FileSystemRights.FullControl, AccessControlType.Allow);
                Console.WriteLine("Updating the service files:");
                if (!CopyUpdateFiles(ref errMsg))
                {
                    // The service is started and success is printed whether or not the copy
                    // worked.
                    copyFailed = true;
                }
                Console.WriteLine("Starting the ENConnector service...");
                StartService();
                complete = true;
                Console.WriteLine("Update complete.");
            }
        }

        /// <summary>
        /// Chosen in the constructor from the folder the running assembly is in.
        /// </summary>
        private enum UpdateStartupState
        {
            StartingInInstallFolder,
            StartingInUpdateFolder,
            StartingInRandomDownloadFolder
        }
    }
}
