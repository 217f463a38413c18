using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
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
            if (args.Length == 0)
            {
                args = new string[] { "/update" };
            }
            if (args.Length == 0)
            {
                Application.Exit();
                return;
            }
            foreach (string arg in args)
            {
                if (arg.ToLower().Equals("/update"))
                {
                    try
                    {
                        Updater updater = new Updater();
                        new Thread(new ThreadStart(updater.DoUpdate)).Start();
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
                    Updater updater2 = new Updater();
                    updater2.RestartService(false);
                }
                if (arg.ToLower().Equals("/doquietsetup"))
                {
                    Setup setup = new Setup();
                    setup.StartQuiet();
                    Application.Exit();
                }
                if (arg.ToLower().Equals("/dosetup"))
                {
                    Setup setup2 = new Setup();
                    setup2.Start();
                    Application.Exit();
                }
            }
        }

        private class Setup
        {
            private string installerPath;
            private Process process;
            public void Start()
            {
                string[] files = Directory.GetFiles(Path.GetDirectoryName(Application.ExecutablePath));
                string b = "C:\\Program Files (x86)\\Galnevo Industries LLC\\Extended Networking\\Connector";
                string a = "";
                bool b2 = false;
                bool b3 = false;
                bool b4 = false;
                string[] array = files;
                foreach (string text in array)
                {
                    if (Path.GetFileName(text).ToLower().Contains("enconnectorsetup.exe"))
                    {
                        b2 = true;
                    }
                    if (Path.GetFileName(text).ToLower().Contains("enconnectorsetup.msi"))
                    {
                        b3 = true;
                    }
                    if (Path.GetFileName(text).ToLower().Contains("config.ini"))
                    {
                        a = text;
                        b4 = true;
                    }
                }
                if (!b2 || !b3)
                {
                    MessageBox.Show("Galnevo Industries LLC Connector could not be set up. Some of the required install files are missing!", "Connector Setup Failed", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    Application.Exit();
                    return;
                }
                if (b4 && !Directory.Exists(b))
                {
                    try
                    {
                        Directory.CreateDirectory(b);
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
                    if (b4)
                    {
                        process.StartInfo.Arguments = "/passive";
                    }
                    process.Start();
                    if (b4)
                    {
                        process.WaitForExit();
                    }
                }
                catch (Exception ex2)
                {
                    MessageBox.Show("Install failed! The utility.exe could not be started. The error returned is: " + ex2.Message, "Connector Setup", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                if (b4)
                {
                    try
                    {
                        File.Copy(a, Path.Combine(b, "config.ini"), true);
                    }
                    catch (Exception ex3)
                    {
                        MessageBox.Show("The included configuration file could not be copied to the install folder. The error returned is: " + ex3.Message, "Connector Setup failed", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        Application.Exit();
                        return;
                    }
                    b2 = false;
                    b4 = false;
                    files = Directory.GetFiles(b);
                    array = files;
                    foreach (string text2 in array)
                    {
                        if (Path.GetFileName(text2).ToLower().Contains("enconnector.exe"))
                        {
                            b2 = true;
                        }
                        if (Path.GetFileName(text2).ToLower().Contains("config.ini"))
                        {
                            b4 = true;
                        }
                    }
                    if (b2 & b4)
                    {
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
