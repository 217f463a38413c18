using System;
using System.Net;
using System.Text;
using System.Threading;
using TcpComm;

// Starts a Server on 127.0.0.1 (port from the first argument), logs the stand-in connector in,
// sends text both ways and closes.
static class Program
{
    static void Main(string[] args)
    {
        // The port defaults to 12113. ushort.Parse throws when the argument is outside 0 to 65535
        // or not a number.
        ushort port = args.Length > 0 ? ushort.Parse(args[0]) : (ushort)12113;
        string errMsg = "";
        Server server = new Server((tag, buffer, count, sessionId) =>
            Console.WriteLine("server callback [" + sessionId + "] " + tag + (buffer == null ? "" : ": " + Encoding.UTF8.GetString(buffer, 0, count))));
        if (!server.Start(port, IPAddress.Loopback, ref errMsg)) { Console.WriteLine("Start failed: " + errMsg); return; }

        Stubs.Connector connector = new Stubs.Connector("Connector1");
        Console.WriteLine("connector login: " + connector.Login(new IPEndPoint(IPAddress.Loopback, port)));
        if (!server.SendText("Hello from the server", "Connector1", ref errMsg)) Console.WriteLine("SendText failed: " + errMsg);
        Console.WriteLine("connector received " + connector.WaitFor("SYSTEM_AUTO_UTILITY_STREAM:"));
        connector.SendText("SYSTEM_AUTO_UTILITY_STREAM", "Hello from the connector");
        // The sleeps give the server and connector threads time to handle the text and the close
        // before the next step and the final check.
        Thread.Sleep(500);

        server.Close();
        Thread.Sleep(500);
        Console.WriteLine("connector still logged in: " + connector.LoggedIn);
    }
}
