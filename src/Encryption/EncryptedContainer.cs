using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Quatetec.Encryption
{
    /// <summary>
    /// One encrypted file: the header in the field order of ENCRYPTED_CONTAINER_HEADER, then the
    /// AES-256-CBC ciphertext of the payload. The key is derived from the password handed to
    /// SetPassword with the header's salt and rounds (CPassword). The first 16 bytes of the
    /// verifier check the key, so a wrong password is refused before anything is decrypted; the
    /// last 16 bytes are a MAC over the header fields before it and the ciphertext, so a damaged
    /// file is refused instead of returning garbage.
    /// </summary>
    public class EncryptedContainer
    {
        private static readonly byte[] MAGIC = Encoding.ASCII.GetBytes("QTEC");
        private const int SALT_SIZE = 32;
        private const int IV_SIZE = 16;
        private const int VERIFIER_SIZE = 32;
        private const int RESERVED_SIZE = 16;
        private const int HEADER_SIZE = 4 + 4 * 4 + SALT_SIZE + IV_SIZE + VERIFIER_SIZE + RESERVED_SIZE;
        // offset of the verifier; everything before it is covered by the MAC
        private const int VERIFIER_OFFSET = HEADER_SIZE - VERIFIER_SIZE - RESERVED_SIZE;

        // Open's return codes
        private const int ERROR_NO_FILE = 1;
        private const int ERROR_WRONG_PASSWORD = 2;
        private const int ERROR_DAMAGED = 3;

        private ENCRYPTED_CONTAINER_HEADER m_header;
        private bool m_bHasHeader = false;
        private string m_path = null;
        private byte[] m_password = null;
        private byte[] m_key = null;
        private byte[] m_keySalt = null;
        private int m_nKeyRounds = 0;
        private byte[] m_data = null;

        public string Path
        {
            get { return m_path; }
            set { m_path = value; }
        }

        public byte[] Salt
        {
            get { return m_header.salt; }
        }

        public int Rounds
        {
            get { return m_header.rounds; }
            set { m_header.rounds = value; }
        }

        /// <summary>
        /// Starts a new container in memory: fresh random salt and IV, ROUNDS, password type 1.
        /// </summary>
        public void Create()
        {
            m_header = new ENCRYPTED_CONTAINER_HEADER
            {
                magic = (byte[])MAGIC.Clone(),
                flags = 1,
                headersize = HEADER_SIZE,
                realdatasize = 0,
                rounds = EncryptionLayer.ROUNDS,
                salt = RandomNumberGenerator.GetBytes(SALT_SIZE),
                iv = RandomNumberGenerator.GetBytes(IV_SIZE),
                verifier = new byte[VERIFIER_SIZE],
                keydeviceguid = new byte[RESERVED_SIZE]
            };
            m_bHasHeader = false;
        }

        /// <summary>
        /// Takes over the header (salt, rounds, password type) of the existing file, so the key
        /// can be derived before Open. Does nothing when there is no readable header.
        /// </summary>
        public void Prefetch()
        {
            if (m_path == null || !File.Exists(m_path))
                return;

            byte[] bytes = new byte[HEADER_SIZE];
            int nRead = 0;
            using (FileStream fs = File.OpenRead(m_path))
            {
                int n;
                while (nRead < HEADER_SIZE && (n = fs.Read(bytes, nRead, HEADER_SIZE - nRead)) > 0)
                    nRead += n;
            }

            ENCRYPTED_CONTAINER_HEADER header;
            if (nRead == HEADER_SIZE && _ReadHeader(bytes, out header))
            {
                m_header = header;
                m_bHasHeader = true;
            }
        }

        /// <summary>
        /// The key is derived from password when it is needed. bReserved is false at every call
        /// and has no meaning.
        /// </summary>
        public void SetPassword(byte[] password, bool bReserved)
        {
            m_password = password;
            m_key = null;
        }

        public bool CheckPassword()
        {
            if (!m_bHasHeader || m_password == null)
                return false;
            return CryptographicOperations.FixedTimeEquals(_KeyCheck(_GetKey()), new ReadOnlySpan<byte>(m_header.verifier, 0, VERIFIER_SIZE / 2));
        }

        public int GetPasswordType()
        {
            return m_header.flags & 0xFF;
        }

        /// <summary>
        /// Reads and decrypts the file. Returns 0 on success, otherwise ERROR_NO_FILE,
        /// ERROR_WRONG_PASSWORD or ERROR_DAMAGED, and then no data is kept.
        /// </summary>
        public Int32 Open()
        {
            Clear();
            if (m_path == null || !File.Exists(m_path))
                return ERROR_NO_FILE;

            byte[] bytes = File.ReadAllBytes(m_path);
            ENCRYPTED_CONTAINER_HEADER header;
            if (bytes.Length < HEADER_SIZE || !_ReadHeader(bytes, out header))
                return ERROR_DAMAGED;
            m_header = header;
            m_bHasHeader = true;

            if (!CheckPassword())
                return ERROR_WRONG_PASSWORD;

            byte[] key = _GetKey();
            byte[] mac = _Mac(key, bytes);
            if (!CryptographicOperations.FixedTimeEquals(mac, new ReadOnlySpan<byte>(m_header.verifier, VERIFIER_SIZE / 2, VERIFIER_SIZE / 2)))
                return ERROR_DAMAGED;

            byte[] data;
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = key;
                    data = aes.DecryptCbc(new ReadOnlySpan<byte>(bytes, HEADER_SIZE, bytes.Length - HEADER_SIZE), m_header.iv, PaddingMode.PKCS7);
                }
            }
            catch (CryptographicException)
            {
                return ERROR_DAMAGED;
            }
            if (data.Length != m_header.realdatasize)
            {
                CryptographicOperations.ZeroMemory(data);
                return ERROR_DAMAGED;
            }

            m_data = data;
            return 0;
        }

        public byte[] GetData()
        {
            return m_data;
        }

        public void SetData(byte[] data, int length)
        {
            Clear();
            m_data = new byte[length];
            Array.Copy(data, m_data, length);
        }

        /// <summary>
        /// Writes header and ciphertext with the current salt, Rounds and key, under a new IV.
        /// </summary>
        public void Save()
        {
            byte[] key = _GetKey();
            m_header.iv = RandomNumberGenerator.GetBytes(IV_SIZE);
            m_header.realdatasize = m_data.Length;

            byte[] cipher;
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                cipher = aes.EncryptCbc(m_data, m_header.iv, PaddingMode.PKCS7);
            }

            byte[] bytes = new byte[HEADER_SIZE + cipher.Length];
            _WriteHeader(bytes);
            Array.Copy(cipher, 0, bytes, HEADER_SIZE, cipher.Length);

            m_header.verifier = new byte[VERIFIER_SIZE];
            Array.Copy(_KeyCheck(key), 0, m_header.verifier, 0, VERIFIER_SIZE / 2);
            Array.Copy(_Mac(key, bytes), 0, m_header.verifier, VERIFIER_SIZE / 2, VERIFIER_SIZE / 2);
            Array.Copy(m_header.verifier, 0, bytes, VERIFIER_OFFSET, VERIFIER_SIZE);

            File.WriteAllBytes(m_path, bytes);
            m_bHasHeader = true;
        }

        public void Close()
        {
            Save();
            Clear();
        }

        public void Clear()
        {
            if (m_data != null)
                CryptographicOperations.ZeroMemory(m_data);
            m_data = null;
        }

        private byte[] _GetKey()
        {
            if (m_key == null || m_keySalt != m_header.salt || m_nKeyRounds != m_header.rounds)
            {
                var cp = new CPassword();
                cp.salt = m_header.salt;
                cp.rounds = m_header.rounds;
                cp.Assign(m_password);
                m_key = cp.GetDerivedPassword();
                m_keySalt = m_header.salt;
                m_nKeyRounds = m_header.rounds;
            }
            return m_key;
        }

        private static byte[] _KeyCheck(byte[] key)
        {
            byte[] check = HMACSHA256.HashData(key, Encoding.ASCII.GetBytes("verifier"));
            Array.Resize(ref check, VERIFIER_SIZE / 2);
            return check;
        }

        // MAC over the header fields before the verifier and the ciphertext
        private static byte[] _Mac(byte[] key, byte[] file)
        {
            using (var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, key))
            {
                hmac.AppendData(file, 0, VERIFIER_OFFSET);
                hmac.AppendData(file, HEADER_SIZE, file.Length - HEADER_SIZE);
                byte[] mac = hmac.GetHashAndReset();
                Array.Resize(ref mac, VERIFIER_SIZE / 2);
                return mac;
            }
        }

        private void _WriteHeader(byte[] bytes)
        {
            using (var bw = new BinaryWriter(new MemoryStream(bytes)))
            {
                bw.Write(m_header.magic);
                bw.Write(m_header.flags);
                bw.Write(m_header.headersize);
                bw.Write(m_header.realdatasize);
                bw.Write(m_header.rounds);
                bw.Write(m_header.salt);
                bw.Write(m_header.iv);
                bw.Write(m_header.verifier);
                bw.Write(m_header.keydeviceguid);
            }
        }

        private static bool _ReadHeader(byte[] bytes, out ENCRYPTED_CONTAINER_HEADER header)
        {
            using (var br = new BinaryReader(new MemoryStream(bytes, 0, HEADER_SIZE)))
            {
                header = new ENCRYPTED_CONTAINER_HEADER();
                header.magic = br.ReadBytes(MAGIC.Length);
                header.flags = br.ReadInt32();
                header.headersize = br.ReadInt32();
                header.realdatasize = br.ReadInt32();
                header.rounds = br.ReadInt32();
                header.salt = br.ReadBytes(SALT_SIZE);
                header.iv = br.ReadBytes(IV_SIZE);
                header.verifier = br.ReadBytes(VERIFIER_SIZE);
                header.keydeviceguid = br.ReadBytes(RESERVED_SIZE);
            }
            return header.magic.AsSpan().SequenceEqual(MAGIC) && header.headersize == HEADER_SIZE
                && header.realdatasize >= 0 && header.rounds > 0;
        }
    }
}
