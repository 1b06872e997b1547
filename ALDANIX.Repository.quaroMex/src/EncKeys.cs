/*
 * Holds key bytes, IV bytes and a string form, and exposes CryptKey and AuthKey, which return
 * zero-filled arrays of 32 and 16 bytes when the stored bytes are null or empty.
 */
namespace ALDANIX.Repository.quaroMex
{
    public class EncKeys
    {
        public byte[] ByteKey { get; set; }
        public byte[] IV { get; set; }
        public string Lite { get; set; }

        public byte[] CryptKey
        {
            get
            {
                if (ByteKey == null) { return new byte[32]; }
                if (ByteKey.Length == 0) { return new byte[32]; }
                return ByteKey;
            }
        }
        public byte[] AuthKey
        {
            get
            {
                if (IV == null) { return new byte[16]; }
                if (IV.Length == 0) { return new byte[16]; }
                return IV;
            }
        }

    }
}
