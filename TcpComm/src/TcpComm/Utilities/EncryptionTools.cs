using System.Security.Cryptography;
using System.Text;

namespace TcpComm.Utilities
{
    public class EncryptionTools
    {
        /// <summary>
        /// AES in CBC mode, with the key derived from a pass phrase and a salt.
        /// </summary>
        public class AesEncryptor
        {
            private byte[] key;
            private byte[] initVector;

            public AesEncryptor(string passPhrase, string salt, string hashAlgorithm, int iterations, string initVector, int keySize)
            {
                // keySize is in bits and GetBytes takes bytes, so 256 gives a 32-byte key; AES
                // accepts only 16, 24 or 32 bytes.
                key = new PasswordDeriveBytes(passPhrase, Encoding.ASCII.GetBytes(salt), hashAlgorithm, iterations).GetBytes(keySize / 8);
                // The ASCII bytes of the IV string must be exactly 16, the AES block size, or
                // CreateEncryptor throws.
                this.initVector = Encoding.ASCII.GetBytes(initVector);
            }

            public byte[] Encrypt(byte[] data)
            {
                using (Aes aes = Aes.Create())
                {
                    // Aes.Create defaults to CBC with PKCS7 padding, so 20 input bytes give 32
                    // output bytes.
                    return aes.CreateEncryptor(key, initVector).TransformFinalBlock(data, 0, data.Length);
                }
            }

            public byte[] Decrypt(byte[] data)
            {
                using (Aes aes = Aes.Create())
                {
                    return aes.CreateDecryptor(key, initVector).TransformFinalBlock(data, 0, data.Length);
                }
            }
        }
    }
}
