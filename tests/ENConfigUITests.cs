using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ENConfigUI;
using TcpComm.Utilities;
using Xunit;

public class ENConfigUITests
{
    /// <summary>
    /// The form reads config.ini from the folder of the assembly that holds frmMain, so the tests
    /// write and delete it there.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine(Path.GetDirectoryName(typeof(frmMain).Assembly.Location), "config.ini");

    /// <summary>
    /// Reads a private field by name, so renaming a control on the form makes GetField return null
    /// and the test fail.
    /// </summary>
    private static T Field<T>(frmMain form, string name)
    {
        return (T)typeof(frmMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    private static frmMain OpenForm()
    {
        frmMain form = new frmMain();
        // Show raises the form's Load event, so anything the form does on load has run before the
        // assertions read its controls.
        form.Show();
        return form;
    }

    [Theory]
    [InlineData(false, "AllowAfterLogIn", "Allow After LogIn")]
    [InlineData(true, "DenyRemoteConsole", "Deny Remote Console")]
    [InlineData(false, "something else", "Allow Remote Console")]
    public void LoadsConfigIniBesideTheExe(bool encrypted, string console, string shown)
    {
        string errMsg = "";
        InIFileControler ini = new InIFileControler(ConfigPath, "=", encrypted, "YOUR_INI_ENCRYPTION_KEY");
        ini.ClearINI(ref errMsg);
        ini.WriteEntry("psk", "the key");
        ini.WriteEntry("locationid", "Shop 1");
        ini.WriteEntry("serverloc", "server.example");
        ini.WriteEntry("port", "12000");
        ini.WriteEntry("console", console);
        ini.WriteEntry("proxy", "kept");
        frmMain form = OpenForm();
        try
        {
            Assert.Equal("the key", Field<TextBox>(form, "tbPsk").Text);
            Assert.Equal("Shop 1", Field<TextBox>(form, "tbConnectorId").Text);
            Assert.Equal("server.example", Field<TextBox>(form, "tbServerName").Text);
            Assert.Equal("12000", Field<TextBox>(form, "tbPort").Text);
            Assert.Equal(shown, Field<ComboBox>(form, "cbConsoleSecurity").Text);
            // Keys the form has no control for, such as proxy, are still kept in iniEntries.
            Assert.Equal("kept", Field<Dictionary<string, string>>(form, "iniEntries")["proxy"]);
        }
        finally
        {
            form.Close();
            // Removed so the next test starts without a config.ini.
            File.Delete(ConfigPath);
        }
    }

    [Fact]
    public void OpensWithDefaultsWithoutConfigIniAndCancelCloses()
    {
        File.Delete(ConfigPath);
        frmMain form = OpenForm();
        // Without config.ini the form falls back to port 12113 and an empty key.
        Assert.Equal("12113", Field<TextBox>(form, "tbPort").Text);
        Assert.Equal("", Field<TextBox>(form, "tbPsk").Text);
        Field<ToolStripButton>(form, "tsbCancel").PerformClick();
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void HelpTextFollowsTheMouse()
    {
        File.Delete(ConfigPath);
        frmMain form = OpenForm();
        Label help = Field<Label>(form, "lblTitleDetail");
        // OnMouseEnter and OnMouseLeave are protected, so they are invoked by reflection to raise
        // the events without a real pointer.
        MethodInfo enter = typeof(Control).GetMethod("OnMouseEnter", BindingFlags.NonPublic | BindingFlags.Instance);
        MethodInfo leave = typeof(Control).GetMethod("OnMouseLeave", BindingFlags.NonPublic | BindingFlags.Instance);
        string[,] fields = {
            { "tbConnectorId", "The connector Id is a unique identifyer" },
            { "tbPsk", "The Pre Shared Key for this connector" },
            { "tbServerName", "The Ip Address or DNS resolvable name" },
            { "tbPort", "The port the server is listening on." } };
        for (int i = 0; i < fields.GetLength(0); i++)
        {
            TextBox field = Field<TextBox>(form, fields[i, 0]);
            enter.Invoke(field, new object[] { EventArgs.Empty });
            // StartsWith, because the help text may go on past the fragment checked here.
            Assert.StartsWith(fields[i, 1], help.Text);
            leave.Invoke(field, new object[] { EventArgs.Empty });
            Assert.Equal("Use this dialog to setup or make changes to your connector.", help.Text);
        }
        form.Close();
    }
}
