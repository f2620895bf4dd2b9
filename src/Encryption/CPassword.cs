using System;
using System.Security.Cryptography;

namespace Quatetec.Encryption
{
    /// <summary>
    /// Derives a 32-byte key from a password with PBKDF2-HMAC-SHA256, salt and rounds.
    /// </summary>
    public class CPassword
    {
        public byte[] salt;
        public int rounds;
        private byte[] m_password;

        public void Assign(byte[] password)
        {
            m_password = password;
        }

        public byte[] GetDerivedPassword()
        {
            return Rfc2898DeriveBytes.Pbkdf2(m_password, salt, rounds, HashAlgorithmName.SHA256, 32);
        }
    }
}
