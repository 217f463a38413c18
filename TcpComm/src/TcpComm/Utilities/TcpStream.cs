using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using static Utilities;

namespace TcpComm.Utilities
{
    /// <summary>
    /// One connection of a session, carrying packets both ways. A packet read on the command stream
    /// reaches the callback as "cmd", one read on a data stream under the stream's id; a paired stream
    /// hands what it reads on to its partner instead.
    /// </summary>
    public class TcpStream
    {
        public delegate void CallBack(string tag, byte[] buffer, int numBytesContained, string sessionId);
        public enum StreamState { Connected, Closed }

        public string StreamId;
        public string SessionId;
        public StreamState State = StreamState.Connected;
        public bool isRunning = false;
        public bool paired = false;
        public TcpStream partner;
        public Server.Session session;
        private CallBack callback;
        private TcpClient client;
        private NetworkStream stream;
        private bool isCmdStream;
        private EncryptionTools.AesEncryptor encryptor;
        private object writeLock = new object();

        public TcpStream(CallBack callback, ref TcpClient client, string streamId, string sessionId, bool isCmdStream, bool useEncryption, string psk, Server.Session session)
        {
            this.callback = callback;
            this.client = client;
            stream = client.GetStream();
            StreamId = streamId;
            SessionId = sessionId;
            this.isCmdStream = isCmdStream;
            this.session = session;
            if (useEncryption) encryptor = CreateEncryptor(psk);
        }

        public void Start()
        {
            isRunning = true;
            new Thread(new ThreadStart(ReadPackets)) { IsBackground = true }.Start();
        }

        private void ReadPackets()
        {
            byte[] payload;
            string errMsg = "";
            try
            {
                while (isRunning && ReadPacket(stream, out payload))
                {
                    if (encryptor != null) payload = encryptor.Decrypt(payload);
                    if (paired)
                    {
                        partner.Write(payload, 0, payload.Length, ref errMsg, false);
                    }
                    else
                    {
                        callback(isCmdStream ? "cmd" : StreamId, payload, payload.Length, SessionId);
                    }
                }
            }
            catch (Exception) { }
            ForceClose();
        }

        /// <summary>
        /// Sends buffer[offset..offset+count) as one packet, encrypted unless the stream is plain or noEncryption is set.
        /// </summary>
        public bool Write(byte[] buffer, int offset, int count, ref string errMsg, bool noEncryption)
        {
            byte[] payload = new byte[count];
            Array.Copy(buffer, offset, payload, 0, count);
            byte[] packet = CreatePacket(payload, encryptor != null && !noEncryption, encryptor, "");
            try
            {
                lock (writeLock) { stream.Write(packet, 0, packet.Length); }
                return true;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Closes the connection; notifyRemote tells the remote end first, and unless silently the callback hears of it.
        /// </summary>
        public void Close(bool notifyRemote, bool silently)
        {
            if (notifyRemote)
            {
                byte[] closing = CreateClosingPacket();
                try { lock (writeLock) { stream.Write(closing, 0, closing.Length); } } catch (Exception) { }
            }
            ForceClose();
            if (!silently) callback(StreamId + " closed.", null, 0, SessionId);
        }

        public void ForceClose()
        {
            isRunning = false;
            State = StreamState.Closed;
            try { stream.Close(); } catch (Exception) { }
            try { client.Close(); } catch (Exception) { }
        }

        public bool GetRemoteIPAddress(ref IPAddress address, ref string errMsg)
        {
            try
            {
                address = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                return true;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Joins this stream and other: from now on what either reads is written to the other.
        /// </summary>
        public bool CreateRelayPair(ref TcpStream other, ref string errMsg)
        {
            if (other == null) { errMsg = "There is no stream to pair with."; return false; }
            partner = other;
            other.partner = this;
            paired = true;
            other.paired = true;
            return true;
        }
    }
}
