// Stand-in for the connector, the remote client of the TcpComm protocol that Server.cs sets: it logs in on its
// command stream (with the pre-shared key where the server asks for it), sends the keep-alive, opens the data
// streams that the server asks for, sends text and commands, and keeps what it receives. The example and the
// tests use it; it is not the product's connector.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TcpComm.Utilities;
using static Utilities;

namespace Stubs
{
    public class Connector
    {
        public string SessionId;
        public int KeepAliveSeconds = 3;
        public IPAddress LocalAddress = IPAddress.Loopback;
        /// <summary>What arrived: "cmd:" and the command on the command stream, else the stream id, ':' and the text.</summary>
        public ConcurrentQueue<string> Received = new ConcurrentQueue<string>();
        public ConcurrentDictionary<string, TcpStream> DataStreams = new ConcurrentDictionary<string, TcpStream>();
        private string psk;
        private IPEndPoint server;
        private TcpStream cmdStream;

        public Connector(string sessionId, string psk = "")
        {
            SessionId = sessionId;
            this.psk = psk;
        }

        public bool LoggedIn { get { return cmdStream != null && cmdStream.isRunning; } }

        private TcpClient Connect(string firstCmd)
        {
            TcpClient client = new TcpClient(new IPEndPoint(LocalAddress, 0));
            client.Connect(server);
            byte[] packet = CreateCmdPacket(firstCmd, false, null, "");
            client.GetStream().Write(packet, 0, packet.Length);
            return client;
        }

        /// <summary>
        /// Answers the server's encryption test; false when the test does not decrypt under this connector's key.
        /// </summary>
        private bool PassEncryptionTest(TcpClient client, ref string errMsg)
        {
            string cmd = "";
            EncryptionTools.AesEncryptor encryptor = null;
            if (!GetCmd(client, ref cmd, 6, true, psk, ref encryptor, ref errMsg)) return false;
            if (!CmdToXmlObject(cmd).GetAttribute("", "encryption").Equals("test")) return false;
            byte[] packet = CreateCmdPacket("<cmd>encryption=ok</cmd>", true, encryptor, psk);
            client.GetStream().Write(packet, 0, packet.Length);
            return true;
        }

        /// <summary>
        /// Logs in; returns "loginComplete", else the server's refusal or what went wrong.
        /// </summary>
        public string Login(IPEndPoint serverEndPoint)
        {
            server = serverEndPoint;
            string cmd = "", errMsg = "";
            EncryptionTools.AesEncryptor encryptor = null;
            TcpClient client = Connect("roll=cmd;Sesid=" + SessionId);
            if (!GetCmd(client, ref cmd, 10, false, "", ref encryptor, ref errMsg)) { client.Close(); return errMsg; }
            Tools.XmlObject xml = CmdToXmlObject(cmd);
            if (!xml.GetAttribute("", "dologin").Equals("true")) { client.Close(); return cmd; }
            bool encrypted = xml.GetAttribute("", "encmode").Equals("psk");
            if (encrypted && !PassEncryptionTest(client, ref errMsg)) { client.Close(); return "encryption failure"; }
            if (!GetCmd(client, ref cmd, 10, encrypted, psk, ref encryptor, ref errMsg)) { client.Close(); return errMsg; }
            string answer = CmdToXmlObject(cmd).GetAttribute("", "cmd");
            if (!answer.Equals("loginComplete")) { client.Close(); return answer; }
            cmdStream = new TcpStream(new TcpStream.CallBack(Arrived), ref client, "SESSION_CMD_STREAM", SessionId, true, encrypted, psk, null);
            cmdStream.Start();
            if (KeepAliveSeconds > 0) new Thread(new ThreadStart(KeepAlive)) { IsBackground = true }.Start();
            return answer;
        }

        private void KeepAlive()
        {
            while (LoggedIn)
            {
                SendCmd("cmd=0");
                Thread.Sleep(KeepAliveSeconds * 1000);
            }
        }

        /// <summary>
        /// Opens a data stream of this session, as the server asks with cmd=createstream.
        /// </summary>
        public bool OpenDataStream(string streamId)
        {
            string cmd = "", errMsg = "";
            EncryptionTools.AesEncryptor encryptor = null;
            TcpClient client = Connect("roll=data;Sesid=" + SessionId + ";Strid=" + streamId);
            if (!GetCmd(client, ref cmd, 10, false, "", ref encryptor, ref errMsg)) { client.Close(); return false; }
            Tools.XmlObject xml = CmdToXmlObject(cmd);
            bool encrypted = xml.GetAttribute("", "encmode").Equals("psk");
            if (!xml.GetAttribute("", "ds:added").Equals(streamId) || (encrypted && !PassEncryptionTest(client, ref errMsg))) { client.Close(); return false; }
            TcpStream stream = new TcpStream(new TcpStream.CallBack(Arrived), ref client, streamId, SessionId, false, encrypted, psk, null);
            DataStreams[streamId] = stream;
            stream.Start();
            return true;
        }

        private void Arrived(string tag, byte[] buffer, int numBytesContained, string sessionId)
        {
            if (buffer == null) return;
            string text = BytesToString(buffer, numBytesContained, true);
            if (!tag.Equals("cmd"))
            {
                Received.Enqueue(tag + ":" + text);
                return;
            }
            Received.Enqueue("cmd:" + text);
            Tools.XmlObject xml = CmdToXmlObject(text);
            string streamName = xml.GetAttribute("", "streamname");
            TcpStream stream;
            if (xml.GetAttribute("", "cmd").Equals("createstream")) new Thread(() => OpenDataStream(streamName)).Start();
            if (xml.GetAttribute("", "cmd").Equals("closedatastream") && DataStreams.TryRemove(streamName, out stream)) stream.ForceClose();
        }

        public bool SendCmd(string cmd)
        {
            string errMsg = "";
            byte[] bytes = StringToBytes(cmd, true);
            return cmdStream.Write(bytes, 0, bytes.Length, ref errMsg, false);
        }

        public bool SendText(string streamId, string text)
        {
            string errMsg = "";
            byte[] bytes = StringToBytes(text, true);
            return DataStreams[streamId].Write(bytes, 0, bytes.Length, ref errMsg, false);
        }

        /// <summary>
        /// Waits up to the given seconds for something received that starts with the prefix; null when none came.
        /// </summary>
        public string WaitFor(string prefix, int seconds = 10)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                foreach (string item in Received) if (item.StartsWith(prefix)) return item;
                Thread.Sleep(10);
            }
            return null;
        }

        public void Close()
        {
            foreach (TcpStream stream in DataStreams.Values) stream.ForceClose();
            if (cmdStream != null) cmdStream.Close(true, true);
        }
    }
}
