// AesEncryption: DataManager's cipher.
// Encrypt returns the ASCII bytes of Base64(IV + AES-CBC/PKCS7 cipher text); the AES key is the first
// 16 bytes (for 128 bits) of SHA-256 of the key string. No Xamarin dependency: the server stand-in links this file.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Ixreza
{
    public class AesEncryption
    {
        private CipherMode m_mode;
        private int m_keySize;

        public AesEncryption(string mode, int keySize)
        {
            // The mode name is matched without case, so "cbc" gives CipherMode.CBC; an unknown
            // name throws ArgumentException here, at construction.
            m_mode = (CipherMode)Enum.Parse(typeof(CipherMode), mode, true);
            m_keySize = keySize;
        }

        private Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            aes.Mode = m_mode;
            aes.Padding = PaddingMode.PKCS7;
            // A null key is hashed the same as an empty one.
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(key ?? ""));
            // keySize must be a multiple of 8 and at most 256, the 32-byte hash length, or
            // Array.Copy throws; AES itself accepts only 128, 192 or 256.
            byte[] aesKey = new byte[m_keySize / 8];
            Array.Copy(hash, aesKey, aesKey.Length);
            aes.Key = aesKey;
            return aes;
        }

        public byte[] Encrypt(string plain, string key)
        {
            using (Aes aes = CreateAes(key))
            {
                // Each call draws a fresh IV, so the same text and key give different output every
                // time; Decrypt reads the IV back from the front.
                aes.GenerateIV();
                byte[] data = Encoding.UTF8.GetBytes(plain ?? "");
                byte[] cipher;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                }
                byte[] all = new byte[aes.IV.Length + cipher.Length];
                Array.Copy(aes.IV, all, aes.IV.Length);
                Array.Copy(cipher, 0, all, aes.IV.Length, cipher.Length);
                return Encoding.ASCII.GetBytes(Convert.ToBase64String(all));
            }
        }

        public byte[] Decrypt(string cipher, string key)
        {
            // Null or empty input returns no bytes without decoding, whereas Encrypt("") still
            // yields an IV plus one padding block.
            if (string.IsNullOrEmpty(cipher))
            {
                return new byte[0];
            }
            byte[] all = Convert.FromBase64String(cipher);
            using (Aes aes = CreateAes(key))
            {
                // 16 is the AES block and IV size, matching what Encrypt prepended.
                byte[] iv = new byte[16];
                Array.Copy(all, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // Returns the UTF-8 bytes of the text; a wrong key may throw
                    // CryptographicException from the padding check.
                    return decryptor.TransformFinalBlock(all, iv.Length, all.Length - iv.Length);
                }
            }
        }
    }
}
