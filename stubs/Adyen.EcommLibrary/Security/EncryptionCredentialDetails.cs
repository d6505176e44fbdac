// Replacement for the payment client library: the key that local terminal messages are encrypted with.
namespace Adyen.EcommLibrary.Security
{
    public class EncryptionCredentialDetails
    {
        public int AdyenCryptoVersion { get; set; }
        public string KeyIdentifier { get; set; }
        public string Password { get; set; }
        public int KeyVersion { get; set; }
    }
}
