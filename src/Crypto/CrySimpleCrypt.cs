using System;
using System.Security.Cryptography;
using System.Text;

namespace Quatetec.Crypto
{
    /// <summary>
    /// Encrypts short texts (tokens, app parameters) under a password into Base64 text. Each text
    /// gets its own random salt and IV: the key comes from PBKDF2-HMAC-SHA256, the data is
    /// AES-256-CBC, and an HMAC-SHA256 over salt, IV and ciphertext lets Decrypt refuse a wrong
    /// password or damaged text with a CryptographicException.
    /// Layout: salt (16) | IV (16) | ciphertext | HMAC (32).
    /// </summary>
    public class CrySimpleCrypt
    {
        private const int SALT_SIZE = 16;
        private const int IV_SIZE = 16;
        private const int MAC_SIZE = 32;
        private const int ROUNDS = 10000;

        private string m_sPassword;

        public void SetPassword(string sPassword)
        {
            m_sPassword = sPassword;
        }

        public string Encrypt(string sPlain)
        {
            byte[] vSalt = RandomNumberGenerator.GetBytes(SALT_SIZE);
            byte[] vIV = RandomNumberGenerator.GetBytes(IV_SIZE);
            using (Aes aAes = Aes.Create())
            {
                aAes.Key = DeriveKey(vSalt, out byte[] vMacKey);
                byte[] vPlain = Encoding.UTF8.GetBytes(sPlain);
                byte[] vCipher = aAes.EncryptCbc(vPlain, vIV, PaddingMode.PKCS7);
                byte[] vOut = new byte[SALT_SIZE + IV_SIZE + vCipher.Length + MAC_SIZE];
                Buffer.BlockCopy(vSalt, 0, vOut, 0, SALT_SIZE);
                Buffer.BlockCopy(vIV, 0, vOut, SALT_SIZE, IV_SIZE);
                Buffer.BlockCopy(vCipher, 0, vOut, SALT_SIZE + IV_SIZE, vCipher.Length);
                byte[] vMac = HMACSHA256.HashData(vMacKey, new ReadOnlySpan<byte>(vOut, 0, vOut.Length - MAC_SIZE));
                Buffer.BlockCopy(vMac, 0, vOut, vOut.Length - MAC_SIZE, MAC_SIZE);
                return Convert.ToBase64String(vOut);
            }
        }

        /// <summary>
        /// Throws for another password, damaged text or text that is not Base64.
        /// </summary>
        public string Decrypt(string sEncrypted)
        {
            byte[] vIn = Convert.FromBase64String(sEncrypted);
            if (vIn.Length < SALT_SIZE + IV_SIZE + MAC_SIZE)
            {
                throw new CryptographicException("CrySimpleCrypt: text too short");
            }
            byte[] vSalt = new byte[SALT_SIZE];
            Buffer.BlockCopy(vIn, 0, vSalt, 0, SALT_SIZE);
            byte[] vKey = DeriveKey(vSalt, out byte[] vMacKey);
            byte[] vMac = HMACSHA256.HashData(vMacKey, new ReadOnlySpan<byte>(vIn, 0, vIn.Length - MAC_SIZE));
            if (!CryptographicOperations.FixedTimeEquals(vMac, new ReadOnlySpan<byte>(vIn, vIn.Length - MAC_SIZE, MAC_SIZE)))
            {
                throw new CryptographicException("CrySimpleCrypt: wrong password or damaged text");
            }
            using (Aes aAes = Aes.Create())
            {
                aAes.Key = vKey;
                byte[] vPlain = aAes.DecryptCbc(new ReadOnlySpan<byte>(vIn, SALT_SIZE + IV_SIZE, vIn.Length - SALT_SIZE - IV_SIZE - MAC_SIZE),
                    new ReadOnlySpan<byte>(vIn, SALT_SIZE, IV_SIZE), PaddingMode.PKCS7);
                return Encoding.UTF8.GetString(vPlain);
            }
        }

        /// <summary>
        /// 64 bytes from the password and salt: the first half is the AES key, the second the
        /// HMAC key.
        /// </summary>
        private byte[] DeriveKey(byte[] vSalt, out byte[] vMacKey)
        {
            byte[] vKeys = Rfc2898DeriveBytes.Pbkdf2(m_sPassword, vSalt, ROUNDS, HashAlgorithmName.SHA256, 64);
            byte[] vKey = new byte[32];
            vMacKey = new byte[32];
            Buffer.BlockCopy(vKeys, 0, vKey, 0, 32);
            Buffer.BlockCopy(vKeys, 32, vMacKey, 0, 32);
            return vKey;
        }
    }
}
