using System.Net;
using System.Net.Sockets;
using Stubs;
using Xunit;

public class ServerRefusalTests
{
    [Fact]
    public void NoSessionIdASilentConnectionAndADuplicateIdAreRefused()
    {
        using (ServerHarness h = new ServerHarness())
        {
            h.LogIn("A");
            // A login with an empty session id ends with the server closing the connection.
            Assert.Equal("The connection was closed.", h.Connector("").Login(h.EndPoint));
            Assert.Equal("loginfailed:duplicate", h.Connector("A").Login(h.EndPoint));
            using (TcpClient silent = new TcpClient())
            {
                silent.Connect(h.EndPoint);
                // A client that connects but never logs in is dropped: Read returns 0 at end of
                // stream. The 15-second timeout bounds the wait.
                silent.ReceiveTimeout = 15000;
                Assert.Equal(0, silent.GetStream().Read(new byte[4], 0, 4));
            }
            // None of the refused attempts left a session behind.
            Assert.Equal(new[] { "A" }, h.Server.GetConnectedSessionIDs());
        }
    }

    [Fact]
    public void AFullServerAdmitsOnlyAlwaysAllowedSessions()
    {
        using (ServerHarness h = new ServerHarness())
        {
            Assert.False(h.Server.SetMaximumConnectedClients(-1));
            Assert.True(h.Server.SetMaximumConnectedClients(1));
            h.LogIn("A");
            // With the limit at 1 and A connected, B is told not to log in.
            Assert.Equal("<cmd>dologin=false</cmd>", h.Connector("B").Login(h.EndPoint));
            // "ADMIN" admits both ADMIN-1 and ADMIN-2 past the limit. C, which does not start with
            // it, is still refused.
            h.Server.AlwaysAllowSessionsToConnect(new[] { "ADMIN" });
            h.LogIn("ADMIN-1");
            h.LogIn("ADMIN-2");
            Assert.Equal("<cmd>dologin=false</cmd>", h.Connector("C").Login(h.EndPoint));
        }
    }

    [Fact]
    public void OnlyWhitelistedOrLocalAddressesMayConnect()
    {
        using (ServerHarness h = new ServerHarness())
        {
            string errMsg = "";
            // Text that does not parse as an address is rejected.
            Assert.False(h.Server.AddWhitelistIpAddress("not an address", ref errMsg));
            Assert.True(h.Server.AddWhitelistIpAddress("127.0.0.3", ref errMsg));
            Connector outsider = h.Connector("Outsider");
            outsider.LocalAddress = IPAddress.Parse("127.0.0.2");
            Assert.NotEqual("loginComplete", outsider.Login(h.EndPoint));
            h.LogIn("Local");
            h.Server.AddWhitelistIpAddress(IPAddress.Parse("127.0.0.2"));
            // The same connector logs in once its address is whitelisted.
            Assert.Equal("loginComplete", outsider.Login(h.EndPoint));
        }
    }

    [Fact]
    public void SendingToAnUnknownSessionOrStreamAndEmptyTextAreRefused()
    {
        using (ServerHarness h = new ServerHarness())
        {
            h.LogIn("A");
            string errMsg = "";
            Assert.False(h.Server.SendText("", "A", ref errMsg));
            Assert.Equal("You can not send an empty string.", errMsg);
            Assert.False(h.Server.SendText("text", "Z", ref errMsg));
            Assert.Equal("No session with that Id found in the session collection.", errMsg);
            Assert.False(h.Server.SendText("text", "A", "no such stream", ref errMsg));
            Assert.Equal("DataStream not found.", errMsg);
            Assert.False(h.Server.CloseSession("Z", ref errMsg));
            Assert.Equal("The session Z could not be found in the session collection.", errMsg);
        }
    }
}
