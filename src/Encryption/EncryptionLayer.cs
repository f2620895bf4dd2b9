namespace Quatetec.Encryption
{
    public static class EncryptionLayer
    {
        // PBKDF2 iterations for a keychain's own password (the header).
        public const int ROUNDS = 100000;
        // PBKDF2 iterations for entries and the info cache. Their password is already a derived
        // 32-byte key, and one derivation runs per entry whenever a keychain opens.
        public const int ROUNDS_ENTRY = 1000;
    }
}
