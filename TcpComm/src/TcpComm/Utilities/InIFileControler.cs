using System;
using System.Collections.Generic;
using System.IO;
using static Utilities;

namespace TcpComm.Utilities
{
    /// <summary>
    /// A file of "key{separator}value" lines; with encryption each line is stored AES-encrypted under the key, in base64.
    /// </summary>
    public class InIFileControler
    {
        private string path;
        private string separator;
        private bool useEncryption;
        private EncryptionTools.AesEncryptor encryptor;

        public InIFileControler(string path, string separator, bool useEncryption, string key)
        {
            this.path = path;
            this.separator = separator;
            this.useEncryption = useEncryption;
            encryptor = CreateEncryptor(key);
        }

        private string Decode(string line)
        {
            byte[] decrypted = encryptor.Decrypt(Convert.FromBase64String(line));
            return BytesToString(decrypted, decrypted.Length, true);
        }

        /// <summary>
        /// True when every line of the file decrypts under the key to a key and a value.
        /// </summary>
        public bool ValidateEncryptedIniFile()
        {
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    // Blank lines pass. Bad base64 or a wrong key makes Decode throw, which is
                    // caught and reported as invalid.
                    if (!line.Trim().Equals("") && !Decode(line.Trim()).Contains(separator)) return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool ReadAllEntries(ref Dictionary<string, string> entries, ref string errMsg)
        {
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    if (line.Trim().Equals("")) continue;
                    // Plain lines are not trimmed here, but key and value are trimmed after the
                    // split.
                    string entry = useEncryption ? Decode(line.Trim()) : line;
                    int at = entry.IndexOf(separator);
                    // Splits at the first separator, so a value may contain it; at > 0 drops lines
                    // with no separator or an empty key. A repeated key overwrites the earlier
                    // one, and the caller's dictionary is never cleared.
                    if (at > 0) entries[entry.Substring(0, at).Trim()] = entry.Substring(at + separator.Length).Trim();
                }
                return true;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
        }

        public bool ClearINI(ref string errMsg)
        {
            try
            {
                // Truncates the file and keeps it in place.
                File.WriteAllText(path, "");
                return true;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
        }

        public bool WriteEntry(string key, string value)
        {
            string entry = key + separator + value;
            // In base64 a separator or newline inside the value cannot break the line format; in
            // plain text a newline in the value splits the entry.
            if (useEncryption) entry = Convert.ToBase64String(encryptor.Encrypt(StringToBytes(entry, true)));
            try
            {
                // Lines are only ever appended, so rewriting a key leaves the old line, and the
                // last one wins on read.
                File.AppendAllText(path, entry + Environment.NewLine);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
