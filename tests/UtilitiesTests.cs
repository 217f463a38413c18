using System.Collections.Generic;
using System.IO;
using TcpComm.Utilities;
using Xunit;

public class UtilitiesTests
{
    [Fact]
    public void CmdToXmlObjectKeepsEqualsColonsAndSpacesInValues()
    {
        // Pairs split only at ';', and each value starts after the first '=', so '=', ':' and
        // spaces stay in it. The <cmd> tags are stripped.
        Tools.XmlObject xml = Utilities.CmdToXmlObject("<cmd>cmd=taskresponse;taskid=7;response=SessionList:a=b c;ds:added=x</cmd>");
        Assert.Equal("taskresponse", xml.GetAttribute("", "cmd"));
        Assert.Equal("SessionList:a=b c", xml.GetAttribute("", "response"));
        Assert.Equal("x", xml.GetAttribute("", "ds:added"));
        // A missing attribute reads as an empty string, not null.
        Assert.Equal("", xml.GetAttribute("", "missing"));
        // Text without the <cmd> tags is parsed too.
        Assert.Equal("cmd", Utilities.CmdToXmlObject("roll=cmd;Sesid=A").GetAttribute("", "roll"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void IniFileIsWrittenAndReadBack(bool encrypted)
    {
        string path = Path.GetTempFileName();
        string errMsg = "";
        InIFileControler ini = new InIFileControler(path, "=", encrypted, "key");
        Assert.True(ini.ClearINI(ref errMsg));
        ini.WriteEntry("psk", "a=b");
        ini.WriteEntry("port", "12113");
        Dictionary<string, string> entries = new Dictionary<string, string>();
        Assert.True(new InIFileControler(path, "=", encrypted, "key").ReadAllEntries(ref entries, ref errMsg));
        Assert.Equal("a=b", entries["psk"]);
        Assert.Equal("12113", entries["port"]);
        // A plain file fails validation as encrypted; an encrypted one passes only with the key it
        // was written with.
        Assert.Equal(encrypted, new InIFileControler(path, "=", true, "key").ValidateEncryptedIniFile());
        Assert.False(new InIFileControler(path, "=", true, "other key").ValidateEncryptedIniFile());
        File.Delete(path);
    }
}
