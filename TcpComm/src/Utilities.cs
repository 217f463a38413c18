using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TcpComm.Utilities;

/// <summary>
/// Helpers shared by the TcpComm server, its streams and its clients: the machine's addresses,
/// the packet (a 4 byte length, then the payload, encrypted with the pre-shared key where asked;
/// a length of -1 tells that the sender closes) and the command and text encoding.
/// </summary>
public static class Utilities
{
    /// <summary>
    /// A header length of -1 marks a closing packet; ReadPacket takes any negative length as the
    /// sender closing.
    /// </summary>
    private const int ClosingLength = -1;

    public static EncryptionTools.AesEncryptor CreateEncryptor(string psk)
    {
        // Both ends must build the encryptor with the same arguments and key, or neither can
        // decrypt the other's packets.
        return new EncryptionTools.AesEncryptor(psk, "Kosher", "SHA1", 1, "OFRna73m*aze01xY", 256);
    }

    public static void GetLocalIpAddress(ref List<IPAddress> addresses)
    {
        // The caller's list is replaced, not appended to. It gets every unicast address of every
        // interface, loopback and IPv6 included, in interface order.
        addresses = new List<IPAddress>();
        foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
            foreach (UnicastIPAddressInformation unicast in networkInterface.GetIPProperties().UnicastAddresses)
            {
                addresses.Add(unicast.Address);
            }
        }
    }

    public static bool GetLocalIpAddress(ref IPAddress address)
    {
        List<IPAddress> addresses = null;
        GetLocalIpAddress(ref addresses);
        foreach (IPAddress candidate in addresses)
        {
            // Takes the first IPv4 address that is not loopback. When there is none, address is
            // left as it was.
            if (candidate.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(candidate))
            {
                address = candidate;
                return true;
            }
        }
        return false;
    }

    public static byte[] CreateCmdPacket(string cmd, bool encrypt, EncryptionTools.AesEncryptor encryptor, string psk)
    {
        return CreatePacket(StringToBytes(cmd, true), encrypt, encryptor, psk);
    }

    public static byte[] CreatePacket(byte[] payload, bool encrypt, EncryptionTools.AesEncryptor encryptor, string psk)
    {
        if (encrypt)
        {
            // Only the payload is encrypted, so the header holds the ciphertext length. A new
            // encryptor is built from psk when none is passed.
            payload = (encryptor ?? CreateEncryptor(psk)).Encrypt(payload);
        }
        byte[] packet = new byte[payload.Length + 4];
        // BitConverter uses the machine's byte order, so both ends must share it. For example, a 5
        // byte payload gives a 9 byte packet with header 05 00 00 00 on little-endian.
        BitConverter.GetBytes(payload.Length).CopyTo(packet, 0);
        payload.CopyTo(packet, 4);
        return packet;
    }

    public static byte[] CreateClosingPacket()
    {
        return BitConverter.GetBytes(ClosingLength);
    }

    /// <summary>
    /// Reads one whole packet and nothing past it; false when the connection ends or the sender closes.
    /// </summary>
    public static bool ReadPacket(Stream stream, out byte[] payload)
    {
        payload = null;
        byte[] header = new byte[4];
        if (!ReadExactly(stream, header)) return false;
        int length = BitConverter.ToInt32(header, 0);
        // Any negative length ends the read with payload left null, not only -1.
        if (length < 0) return false;
        payload = new byte[length];
        return ReadExactly(stream, payload);
    }

    private static bool ReadExactly(Stream stream, byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            // Read may return fewer bytes than asked for. It returns 0 when the stream ends, so a
            // packet cut short gives false.
            int count = stream.Read(buffer, read, buffer.Length - read);
            if (count == 0) return false;
            read += count;
        }
        return true;
    }

    public static bool GetCmd(TcpClient client, ref string cmd, int timeoutSeconds, bool decrypt, string psk, ref EncryptionTools.AesEncryptor encryptor, ref string errMsg)
    {
        try
        {
            NetworkStream stream = client.GetStream();
            byte[] payload;
            // The timeout limits only the wait for this one command. It goes back to infinite once
            // a whole packet has arrived.
            stream.ReadTimeout = timeoutSeconds * 1000;
            if (!ReadPacket(stream, out payload))
            {
                errMsg = "The connection was closed.";
                return false;
            }
            stream.ReadTimeout = Timeout.Infinite;
            if (decrypt)
            {
                // The encryptor is built once and handed back through ref, so later calls reuse
                // it.
                if (encryptor == null) encryptor = CreateEncryptor(psk);
                payload = encryptor.Decrypt(payload);
            }
            cmd = BytesToString(payload, payload.Length, true);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, a read timeout included, turns into errMsg and false.
            errMsg = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Turns "&lt;cmd&gt;a=b;c=d&lt;/cmd&gt;" or "a=b;c=d" into the attributes of the root; a value keeps any '=' after the first.
    /// </summary>
    public static Tools.XmlObject CmdToXmlObject(string cmd)
    {
        Tools.XmlObject xml = new Tools.XmlObject("cmd");
        // The tags are removed wherever they appear in the text, not only at its ends.
        foreach (string pair in cmd.Replace("<cmd>", "").Replace("</cmd>", "").Split(';'))
        {
            // A pair with no '=', or with '=' first (an empty name), is skipped. The name is
            // trimmed but the value is not, so "a= b=c" gives a = " b=c".
            int separator = pair.IndexOf('=');
            if (separator > 0)
            {
                xml.EditAttribute("", pair.Substring(0, separator).Trim(), pair.Substring(separator + 1));
            }
        }
        return xml;
    }

    public static byte[] StringToBytes(string text, bool unicode)
    {
        return unicode ? Encoding.UTF8.GetBytes(text) : Encoding.ASCII.GetBytes(text);
    }

    public static string BytesToString(byte[] buffer, int count, bool unicode)
    {
        return unicode ? Encoding.UTF8.GetString(buffer, 0, count) : Encoding.ASCII.GetString(buffer, 0, count);
    }
}
