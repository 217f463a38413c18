/*
 * Lets a user edit a connector's settings (pre-shared key, unique id, server, port and remote
 * console policy), which are kept in a config.ini beside the executable. On load, ReadConfigIni
 * fills the controls and the iniEntries field with every pair it read. Hovering over a text box
 * swaps the header help text, and moving away restores the default text. Saving checks the key, id
 * and port on the UI thread, then disables the form and runs WriteIni on a new thread. WriteIni
 * grants folder rights, clears and rewrites the file, writes back keys the form does not edit,
 * restarts the service and re-enables the form, making its control changes through Invoke.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TcpComm.Utilities;
using System.IO;
using System.ServiceProcess;
using System.Security.Principal;
using System.Security.AccessControl;

namespace ENConfigUI
{
    public partial class frmMain : Form
    {
        EventLogger log = new EventLogger("ENConnector");
        /// <summary>
        /// Holds every pair read when the form loads. WriteIni uses it to keep keys this form does
        /// not edit, so it must be filled by frmMain_Load before any save. If no config.ini exists,
        /// it stays empty.
        /// </summary>
        Dictionary<String, String> iniEntries = new Dictionary<string, string>();
        public frmMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each MouseEnter handler puts help text for its own field in the header label. The
        /// matching MouseLeave handler puts back the default text.
        /// </summary>
        private void tbConnectorId_MouseEnter(object sender, EventArgs e)
        {
            lblTitleDetail.Text = "The connector Id is a unique identifyer in the system. Only one connector with this Id will be permitted to log into the server at a time.";
        }

        private void tbPsk_MouseEnter(object sender, EventArgs e)
        {
            lblTitleDetail.Text = "The Pre Shared Key for this connector must match the one on the server you are attempting to connect to for secure data transfer. Connectors attempting to connect with an incorrect key will be rejected.";
        }

        private void tsbCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void tbServerName_MouseEnter(object sender, EventArgs e)
        {
            lblTitleDetail.Text = "The Ip Address or DNS resolvable name of the server you are attempting to connect to. Ie: \n192.168.1.x, CompanyServer, CompanyDomainName.com";
        }

        private void tbPort_MouseEnter(object sender, EventArgs e)
        {
            lblTitleDetail.Text = "The port the server is listening on. The default port EN servers use is 12113.";
        }

        /// <summary>
        /// This default text matches the label's initial text set in InitializeComponent, so moving
        /// off a box returns the header to how it looked on load.
        /// </summary>
        private void tbConnectorId_MouseLeave(object sender, EventArgs e)
        {
             
            lblTitleDetail.Text = "Use this dialog to setup or make changes to your connector.";
        }

        private void tbPsk_MouseLeave(object sender, EventArgs e)
        {
            lblTitleDetail.Text = "Use this dialog to setup or make changes to your connector.";
        }

        private void tbServerName_MouseLeave(object sender, EventArgs e)
        {
            lblTitleDetail.Text = "Use this dialog to setup or make changes to your connector.";
        }

        private void tbPort_MouseLeave(object sender, EventArgs e)
        {
            lblTitleDetail.Text = "Use this dialog to setup or make changes to your connector.";
        }

        /// <summary>
        /// Removes the file name from the assembly's full path and keeps the folder with its
        /// trailing separator, e.g. C:\App\ENConfigUI.exe becomes C:\App\.
        /// </summary>
        private string GetAssemblyPathWithoutFileName()
        {
            Assembly a = Assembly.GetExecutingAssembly();
            return a.Location.Replace(Path.GetFileName(a.Location), "");
        }

        private bool ReadConfigIni(ref Dictionary<string,string> entries, ref string errMsg, bool writeToUI=true)
        {
             // A missing file counts as success with nothing read, so a first run keeps the
             // designer defaults, such as port 12113.
             if (!File.Exists(Path.Combine(GetAssemblyPathWithoutFileName(), "config.ini")))
                {
                    return true;
                }
                else
                {
                    InIFileControler ini = new InIFileControler(Path.Combine(GetAssemblyPathWithoutFileName(), "config.ini"), "=", true, "YOUR_INI_ENCRYPTION_KEY");
                    // If the file does not validate in the encrypted mode, it is opened again with
                    // the flag false and read in the other mode.
                    if (!ini.ValidateEncryptedIniFile())
                    {
                        ini = new InIFileControler(Path.Combine(GetAssemblyPathWithoutFileName(), "config.ini"), "=", false, "YOUR_INI_ENCRYPTION_KEY");
                    }
                    // The entries argument is the form's iniEntries field, passed by ref from
                    // frmMain_Load, so this same dictionary later drives the write-back in
                    // WriteIni.
                    if (!ini.ReadAllEntries(ref entries, ref errMsg))
                    {
                        errMsg = "Could not read ini file. The error returned is: " + errMsg;
                        return false;
                    }
                    else
                    {
                        // Key matching is exact and case-sensitive. Keys other than these five are
                        // only kept in entries and do not appear in any control.
                        foreach (KeyValuePair<string, string> kv in entries)
                        {
                            if (kv.Key.Equals("psk"))   
                                tbPsk.Text = kv.Value;
                            if (kv.Key.Equals("locationid"))  
                                tbConnectorId.Text = kv.Value;
                            if (kv.Key.Equals("serverloc"))  
                                tbServerName.Text = kv.Value;
                            if (kv.Key.Equals("port"))  
                                tbPort.Text = kv.Value;
                            if (kv.Key.Equals("console"))  
                                cbConsoleSecurity.Text = ParseConsoleSecurityEntry(kv.Value);
                        }
                        // If no console entry was read, the combo box still has no text, so the
                        // first item is selected as the default.
                        if (cbConsoleSecurity.Text.Equals(""))
                        {
                            cbConsoleSecurity.SelectedIndex = 0; //allow remote console
                        }
                        return true;
                    }
                }
        }
        /// <summary>
        /// Maps a stored console value to its display text, ignoring case and surrounding spaces.
        /// For example, " DenyRemoteConsole " gives "Deny Remote Console". Any value that is not
        /// recognised, including an empty one, gives "Allow Remote Console". A null entry throws at
        /// Trim.
        /// </summary>
        private string ParseConsoleSecurityEntry(string entry)
        {
            if (entry.Trim().ToLower().Equals("allowafterlogin"))
            {
                return "Allow After Login";
            }
            else if (entry.Trim().ToLower().Equals("denyremoteconsole"))
            {
                return "Deny Remote Console";
            }
            else return "Allow Remote Console";        
        }

        /// <summary>
        /// Runs on the worker thread started by tsbSave_Click, which has already disabled the form.
        /// Each early return re-enables the form through Invoke.
        /// </summary>
        private void WriteIni()
        {
            string path = GetAssemblyPathWithoutFileName();
            try
            {
                // Both access grants must succeed before the file is touched. If either fails, the
                // error is shown, the form is re-enabled and nothing is written.
                Updater.AddDirectorySecurity(path, "NT AUTHORITY\\SYSTEM", FileSystemRights.FullControl, AccessControlType.Allow);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not write to the configuration file. The error returned is: " + ex.Message + "\n\n Did you forget to run this application as an administrator?", "EN Server Configuration",MessageBoxButtons.OK,MessageBoxIcon.Error);
                this.Invoke(new MethodInvoker(delegate()
                {
                    this.Enabled = true;
                }));
                return;
            }
            try
            {
                // Only this grant, to the current user, is removed again in the finally block. The
                // grant to SYSTEM is left on the folder.
                Updater.AddDirectorySecurity(path, WindowsIdentity.GetCurrent().Name, FileSystemRights.FullControl, AccessControlType.Allow);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not write to the configuration file. The error returned is: " + ex.Message + "\n\n Did you forget to run this application as an administrator?", "EN Connector Configuration", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.Invoke(new MethodInvoker(delegate()
                {
                    this.Enabled = true;
                }));
                return;
            }
            try
            {
                // Opened with the flag false, so the file is rewritten in that mode however it was
                // read at load.
                InIFileControler ini = new InIFileControler(Path.Combine(path, "config.ini"), "=", false, "YOUR_INI_ENCRYPTION_KEY");
                string errMsg = "";
                // The file is cleared first, so afterwards it holds only the entries written
                // below.
                if (!ini.ClearINI(ref errMsg))
                {
                    MessageBox.Show("Could not write to the configuration file. The error returned is: " + errMsg, "EN Connector Configuration", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.Invoke(new MethodInvoker(delegate()
                    {
                        this.Enabled = true;
                    }));
                    return;
                }
                // The control values are read inside Invoke because the controls belong to the UI
                // thread, not to this worker thread.
                this.Invoke(new MethodInvoker(delegate()
                {
                    lblStatus.Text = "Writing configuration...";
                    // Turns the combo text back into the stored value, e.g. "Deny Remote Console"
                    // becomes "DenyRemoteConsole". Any other text keeps this default.
                    String consoleSetting = "AllowRemoteConsole"; //defaut
                    if (!cbConsoleSecurity.Text.Equals("AllowRemoteConsole"))
                    {
                        if (cbConsoleSecurity.Text.Equals("Allow After LogIn"))
                        {
                            consoleSetting = "AllowAfterLogIn";
                        }
                        if (cbConsoleSecurity.Text.Equals("Deny Remote Console"))
                        {
                            consoleSetting = "DenyRemoteConsole";
                        }
                    }
                    ini.WriteEntry("psk", tbPsk.Text.Trim());
                    ini.WriteEntry("locationid", tbConnectorId.Text.Trim());
                    ini.WriteEntry("serverloc", tbServerName.Text.Trim());
                    ini.WriteEntry("port", tbPort.Text.Trim());
                    ini.WriteEntry("console", consoleSetting);
                }));
                //Write back any additional key value pairs from the config file that did not 
                //error out our form - this is so, in the current form we do not include things
                //such as proxy support settings, or any other settings added by other programs,
                //our save would delete those settings. In this way, settings not editable via
                //this form only will stay intact as they were when the form loaded.
                bool isHandledKVPair = false;
                // The five keys the form already wrote are skipped, so the values loaded earlier
                // do not overwrite what the user just entered.
                foreach (KeyValuePair<string, string> kv in iniEntries)
                {
                    isHandledKVPair = false;
                    if (kv.Key.Equals("psk"))
                    {
                        isHandledKVPair = true;
                    }
                    if (kv.Key.Equals("locationid"))
                    {
                        isHandledKVPair = true;
                    }
                    if (kv.Key.Equals("serverloc"))
                    {
                        isHandledKVPair = true;
                    }
                    if (kv.Key.Equals("port"))
                    {
                        isHandledKVPair = true;
                    }
                    if (kv.Key.Equals("console"))
                    {
                        isHandledKVPair = true;
                    }
                    if (!isHandledKVPair)
                    {
                        ini.WriteEntry(kv.Key, kv.Value);
                    }
                }
                // The status is set before RestartService runs, so the user sees progress while
                // the restart blocks this worker thread.
                this.Invoke(new MethodInvoker(delegate()
                {
                    lblStatus.Text = "Restarting the Connector...";
                }));
                Updater x = new Updater("ENConnector");
                x.RestartService(true);
                this.Invoke(new MethodInvoker(delegate()
                {
                    this.Enabled = true;
                    lblStatus.Text = "Connector settings updated.";
                }));
            }
            finally
            {
                // Runs even when an exception escapes the try block, and removes only the current
                // user's folder grant.
                Updater.RemoveDirectorySecurity(path, WindowsIdentity.GetCurrent().Name, FileSystemRights.FullControl, AccessControlType.Allow);
            }
        }

        /// <summary>
        /// The checks run in order: PSK, then connector id, then port. The first check that fails
        /// shows its message, and nothing is saved.
        /// </summary>
        private void tsbSave_Click(object sender, EventArgs e)
        {
            if (tbPsk.Text.Trim().Equals(""))
            {
                MessageBox.Show("The PSK field can not be left blank. The server you are trying to connect to will require you to have the correct PSK, or this connector will be refused.", "EN Connector Configuration", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (tbConnectorId.Text.Trim().Equals(""))
            {
                MessageBox.Show("The Connector Id field can not be left blank. The server you are trying to connect to will require this connector to have a UNIQUE Id, or this connection will be refused.\n\nYou will need to choose a unique connector id and enter it here before you can continue.", "EN Connector Configuration", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                try
                {
                    // UInt16.Parse rejects text that is not a number and values above 65535 (for
                    // example, "70000" throws OverflowException). Zero is rejected by hand, so the
                    // accepted range is 1 to 65535. Every failure shows the same message.
                    UInt16 port = UInt16.Parse(tbPort.Text.Trim()); //just testing input
                    if (port == 0) throw new OverflowException();
                }
                catch (Exception)
                {
                    MessageBox.Show("Oops, looks like we may have a typo. The value you entered into the port field is not a valid port number (a number between 1 and 65535).\n\nYou'll need to enter a valid port number before we can continue.", "EN Connector Configuration", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // The form is disabled so a second save cannot start while the writer thread runs.
                // WriteIni re-enables it when it finishes.
                this.Enabled = false;
                Thread configWriter = new Thread(new ThreadStart(WriteIni));
                configWriter.Start();
            }
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            string errMsg = "";
            // On a read failure the error is shown, but the form stays open with whatever the
            // controls already hold, and iniEntries keeps any pairs that were read.
            if (!ReadConfigIni(ref iniEntries, ref errMsg))
            {
                MessageBox.Show("Could not read the configuration file. The error returned is: " + errMsg, "Connector Configuration", MessageBoxButtons.OK, MessageBoxIcon.Error);
             }
        }
    }
}
