using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Stubs;
using TcpComm;
using Xunit;

/// <summary>
/// A Server started on a free loopback port, what its callback heard, and the connectors logged in to it.
/// </summary>
public class ServerHarness : IDisposable
{
    public Server Server;
    public ushort Port;
    public ConcurrentQueue<string> Heard = new ConcurrentQueue<string>();
    private List<Connector> connectors = new List<Connector>();

    public ServerHarness(bool useEncryption = false, string psk = "")
    {
        // Each event is recorded as "sessionId|tag", plus "|payload" when a buffer comes with it.
        // WasHeard matches these strings exactly.
        Server = new Server((tag, buffer, count, sessionId) =>
            Heard.Enqueue(sessionId + "|" + tag + (buffer == null ? "" : "|" + Encoding.UTF8.GetString(buffer, 0, count))), useEncryption, psk);
        // Port 0 lets the system pick a free port. The probe is stopped so the server can bind
        // that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string errMsg = "";
        Assert.True(Server.Start(Port, IPAddress.Loopback, ref errMsg), errMsg);
    }

    public IPEndPoint EndPoint { get { return new IPEndPoint(IPAddress.Loopback, Port); } }

    public Connector Connector(string sessionId, string psk = "")
    {
        Connector connector = new Connector(sessionId, psk);
        // Every connector is tracked so Dispose closes it, including ones whose login was refused.
        lock (connectors) connectors.Add(connector);
        return connector;
    }

    public Connector LogIn(string sessionId, string psk = "")
    {
        Connector connector = Connector(sessionId, psk);
        Assert.Equal("loginComplete", connector.Login(EndPoint));
        return connector;
    }

    /// <summary>
    /// Polls every 10 ms. It returns false at the deadline instead of throwing, so the caller's
    /// Assert reports the failure.
    /// </summary>
    public static bool Eventually(Func<bool> condition, int seconds = 10)
    {
        DateTime until = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > until) return false;
            Thread.Sleep(10);
        }
        return true;
    }

    public bool WasHeard(string entry, int seconds = 10)
    {
        // Copies the queue on each poll, so the callback can keep enqueuing while it is searched.
        return Eventually(() => new List<string>(Heard).Contains(entry), seconds);
    }

    public void Dispose()
    {
        // Connectors are closed before the server stops.
        foreach (Connector connector in connectors) connector.Close();
        Server.Close();
    }
}
