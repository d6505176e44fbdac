// Replacement for the payment client library: messages straight to the terminal on the shop's
// network, encrypted with the terminal's key.
using Adyen.EcommLibrary.Model.Nexo;
using Adyen.EcommLibrary.Model.Nexo.Message;
using Adyen.EcommLibrary.Security;

namespace Adyen.EcommLibrary.Service
{
    public class PosPaymentLocalApi
    {
        private readonly Client client;

        public PosPaymentLocalApi(Client client)
        {
            this.client = client;
        }

        public SaleToPOIResponse TerminalApiLocal(SaleToPOIRequest request, EncryptionCredentialDetails credentials)
        {
            string answer = TerminalApiLocalRaw(request, credentials);
            return string.IsNullOrEmpty(answer) ? null : MessageJson.ResponseFromJson(answer);
        }

        /// <summary>The decrypted answer; empty where the terminal answers with no body.</summary>
        public string TerminalApiLocalRaw(SaleToPOIRequest request, EncryptionCredentialDetails credentials)
        {
            string message = MessageJson.ToJson(request);
            client.Log(message);
            string answer = client.Post(client.Config.Endpoint, MessageCrypto.Encrypt(message, credentials), null);
            if (string.IsNullOrEmpty(answer))
                return answer;
            answer = MessageCrypto.Decrypt(answer, credentials);
            client.Log(answer);
            return answer;
        }
    }
}
