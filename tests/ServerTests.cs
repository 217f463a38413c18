using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Stubs;
using TcpComm;
using Xunit;

public class ServerTests
{
    [Fact]
    public void StartIsRefusedWhileRunningAndCloseTellsTheClients()
    {
        using (ServerHarness h = new ServerHarness())
        {
            string errMsg = "";
            // A second Start on a running server is refused, even on the same port.
            Assert.False(h.Server.Start(h.Port, IPAddress.Loopback, ref errMsg));
            Assert.Equal("The server is already running.", errMsg);
            Connector a = h.LogIn("A");
            h.Server.Close();
            Assert.True(ServerHarness.Eventually(() => !a.LoggedIn));
            // Server notices are reported with the session id SystemNotification.
            Assert.True(h.WasHeard("SystemNotification|Server Stopped."));
            Assert.Empty(h.Server.GetConnectedSessionIDs());
        }
    }

    [Fact]
    public void LoginWithThePreSharedKeyAndAWrongKeyIsRefused()
    {
        using (ServerHarness h = new ServerHarness(true, "the key"))
        {
            Connector a = h.LogIn("A", "the key");
            // Connection notices come with an empty session id, so the heard entry starts with
            // "|".
            Assert.True(h.WasHeard("|A connected."));
            // A wrong key fails during login with "encryption failure", and the failure is
            // reported under the same empty id.
            Assert.Equal("encryption failure", h.Connector("B", "a wrong key").Login(h.EndPoint));
            Assert.True(h.WasHeard("|B connection failed: encryption failure."));
            // Asking for encryption without passing a key throws.
            Assert.Throws<ArgumentException>(() => new Server((tag, buffer, count, sessionId) => { }, true));
            string errMsg = "";
            Assert.True(h.Server.SendText("secret text", "A", ref errMsg), errMsg);
            // Text encrypted on the wire arrives decoded at the connector.
            Assert.NotNull(a.WaitFor("SYSTEM_AUTO_UTILITY_STREAM:secret text"));
            Assert.Equal(new[] { "A" }, h.Server.GetConnectedSessionIDs());
        }
    }

    [Fact]
    public void KeepAliveIsAnsweredAndASilentSessionIsDropped()
    {
        using (ServerHarness h = new ServerHarness())
        {
            Connector a = h.LogIn("A");
            Connector silent = h.Connector("S");
            // With KeepAliveSeconds 0, S never sends keep-alives. A gets "cmd=0" back and stays; S
            // is dropped within 20 seconds.
            silent.KeepAliveSeconds = 0;
            Assert.Equal("loginComplete", silent.Login(h.EndPoint));
            Assert.NotNull(a.WaitFor("cmd:cmd=0"));
            Assert.True(h.WasHeard("S|Disconnected.", 20));
            Assert.False(silent.LoggedIn);
            Assert.True(a.LoggedIn);
        }
    }

    [Fact]
    public void TextAndBytesGoBothWaysOnTheAutoStream()
    {
        using (ServerHarness h = new ServerHarness())
        {
            Connector a = h.LogIn("A");
            string errMsg = "";
            Assert.True(h.Server.SendText("down", "A", ref errMsg), errMsg);
            // The first SendText to a session creates the auto stream, announced with createstream
            // before the text itself.
            Assert.NotNull(a.WaitFor("cmd:cmd=createstream;recreate=false;streamname=SYSTEM_AUTO_UTILITY_STREAM"));
            Assert.NotNull(a.WaitFor("SYSTEM_AUTO_UTILITY_STREAM:down"));
            // A count of 5 sends only the first five bytes, "bytes".
            Assert.True(h.Server.SendArray(Encoding.UTF8.GetBytes("bytes and more"), 5, "A", "SYSTEM_AUTO_UTILITY_STREAM", ref errMsg), errMsg);
            Assert.NotNull(a.WaitFor("SYSTEM_AUTO_UTILITY_STREAM:bytes"));
            a.SendText("SYSTEM_AUTO_UTILITY_STREAM", "up");
            Assert.True(h.WasHeard("A|SYSTEM_AUTO_UTILITY_STREAM|up"));
        }
    }

    [Fact]
    public void SessionQueriesAndCloseSession()
    {
        using (ServerHarness h = new ServerHarness())
        {
            Connector a = h.LogIn("A");
            h.LogIn("B");
            // The order of the ids is not fixed, so they are sorted first.
            Assert.Equal(new[] { "A", "B" }, h.Server.GetConnectedSessionIDs().OrderBy(id => id));
            ICollection<Server.Session> sessions = null;
            h.Server.GetConnectedSessions(ref sessions);
            Assert.Equal(2, sessions.Count);
            Server.Session session = null;
            Assert.True(h.Server.GetSession(ref session, "B"));
            Assert.Equal("B", session.SessionId);
            Assert.False(h.Server.GetSession(ref session, "Z"));
            // The addresses are keyed by session id.
            Assert.Equal(IPAddress.Loopback, h.Server.GetCurrentSessionIPAddresses()["A"]);
            string errMsg = "";
            Assert.True(h.Server.CloseSession("A", ref errMsg));
            Assert.True(h.WasHeard("A|Disconnected."));
            Assert.True(ServerHarness.Eventually(() => !a.LoggedIn));
            Assert.Equal(new[] { "B" }, h.Server.GetConnectedSessionIDs());
        }
    }

    [Fact]
    public void EnableLoggingWritesToTheEventLog()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        // Mono's EventLog writes files under the folder given in MONO_EVENTLOG_TYPE. The variable
        // is set before the server logs anything.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
        using (ServerHarness h = new ServerHarness())
        {
            h.Server.EnableLogging("TcpComm Tests");
            h.LogIn("A");
            // Polled, since the entry may be written after the login returns.
            Assert.True(ServerHarness.Eventually(() => Directory.Exists(folder) && Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Any(f => File.ReadAllText(f).Contains("Connection accepted from A (127.0.0.1)."))));
        }
        Directory.Delete(folder, true);
    }
}
