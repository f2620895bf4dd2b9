using System;
using Newtonsoft.Json;


namespace Quatetec.Encryption
{
    /// <summary>
    /// Layout of an encrypted container file's header. The trailing comments give each field's
    /// displayed name.
    /// </summary>
    public struct ENCRYPTED_CONTAINER_HEADER
    {
        public Byte[] magic;                    // "Magic"
        public Int32 flags;                     // "Header Flags"
        public Int32 headersize;                // "Header Length"
        public Int32 realdatasize;              // "Payload length"
        public Int32 rounds;                    // "Key Derivation Function Iterations"
        public Byte[] salt;                     // "Key Derivation Salt"
        public Byte[] iv;                       // "Initialisation Vector"
        public Byte[] verifier;                 // "Header Verifier"
        public Byte[] keydeviceguid;            // "Reserved Data"
    };
}
