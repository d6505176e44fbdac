// Replacement for the payment client library: this replacement's own encryption of local
// terminal messages, used by the library and by the stand-in terminal. Keys come from the
// password (PBKDF2); the message is sent as AES ciphertext with an HMAC, its header left clear,
// and a trailer naming the key identifier and version.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Adyen.EcommLibrary.Security
{
    public static class MessageCrypto
    {
        public static string Encrypt(string message, EncryptionCredentialDetails credentials)
        {
            JsonObject plain = JsonNode.Parse(message).AsObject();
            string envelope = FirstKey(plain);
            byte[] nonce = RandomNumberGenerator.GetBytes(16);
            byte[] keys = DeriveKeys(credentials);
            byte[] blob;
            using (Aes aes = Aes.Create())
            {
                aes.Key = keys[..32];
                blob = aes.EncryptCbc(Encoding.UTF8.GetBytes(message), Iv(keys, nonce));
            }
            var body = new JsonObject
            {
                ["MessageHeader"] = plain[envelope]["MessageHeader"]?.DeepClone(),
                ["NexoBlob"] = Convert.ToBase64String(blob),
                ["SecurityTrailer"] = new JsonObject
                {
                    ["KeyIdentifier"] = credentials.KeyIdentifier,
                    ["KeyVersion"] = credentials.KeyVersion,
                    ["AdyenCryptoVersion"] = credentials.AdyenCryptoVersion,
                    ["Nonce"] = Convert.ToBase64String(nonce),
                    ["Hmac"] = Convert.ToBase64String(HMACSHA256.HashData(keys[32..64], blob))
                }
            };
            return new JsonObject { [envelope] = body }.ToJsonString();
        }

        /// <summary>
        /// The plain message; throws CryptographicException for another key or a message that was altered.
        /// </summary>
        public static string Decrypt(string encrypted, EncryptionCredentialDetails credentials)
        {
            JsonObject wire = JsonNode.Parse(encrypted).AsObject();
            JsonNode body = wire[FirstKey(wire)];
            JsonNode trailer = body["SecurityTrailer"];
            if (trailer == null || (string)trailer["KeyIdentifier"] != credentials.KeyIdentifier || (int)trailer["KeyVersion"] != credentials.KeyVersion)
                throw new CryptographicException("The message is not encrypted with this key");
            byte[] keys = DeriveKeys(credentials);
            byte[] blob = Convert.FromBase64String((string)body["NexoBlob"]);
            byte[] hmac = Convert.FromBase64String((string)trailer["Hmac"]);
            if (!CryptographicOperations.FixedTimeEquals(hmac, HMACSHA256.HashData(keys[32..64], blob)))
                throw new CryptographicException("The message fails its HMAC check");
            using (Aes aes = Aes.Create())
            {
                aes.Key = keys[..32];
                return Encoding.UTF8.GetString(aes.DecryptCbc(blob, Iv(keys, Convert.FromBase64String((string)trailer["Nonce"]))));
            }
        }

        private static string FirstKey(JsonObject message)
        {
            foreach (var member in message)
                return member.Key;
            throw new CryptographicException("The message is empty");
        }

        /// <summary>32 bytes of AES key, 32 of HMAC key and 16 of IV.</summary>
        private static byte[] DeriveKeys(EncryptionCredentialDetails credentials)
        {
            byte[] salt = Encoding.UTF8.GetBytes($"{credentials.KeyIdentifier}/{credentials.KeyVersion}");
            return Rfc2898DeriveBytes.Pbkdf2(credentials.Password, salt, 4000, HashAlgorithmName.SHA256, 80);
        }

        private static byte[] Iv(byte[] keys, byte[] nonce)
        {
            byte[] iv = keys[64..80];
            for (int i = 0; i < iv.Length; i++)
                iv[i] ^= nonce[i];
            return iv;
        }
    }
}
