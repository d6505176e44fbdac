// Replacement for the payment client library: messages to the terminal through the provider's
// cloud endpoint, authorised by the API key.
using Adyen.EcommLibrary.Model.Nexo;
using Adyen.EcommLibrary.Model.Nexo.Message;

namespace Adyen.EcommLibrary.Service
{
    public class PosPaymentCloudApi
    {
        private readonly Client client;

        public PosPaymentCloudApi(Client client)
        {
            this.client = client;
        }

        public SaleToPOIResponse TerminalApiCloudSync(SaleToPOIRequest request)
        {
            string answer = TerminalApiCloudSyncRaw(request);
            return string.IsNullOrEmpty(answer) ? null : MessageJson.ResponseFromJson(answer);
        }

        public string TerminalApiCloudSyncRaw(SaleToPOIRequest request)
        {
            string message = MessageJson.ToJson(request);
            client.Log(message);
            string answer = client.Post(client.Config.CloudApiEndPoint, message, client.Config.XApiKey);
            client.Log(answer);
            return answer;
        }
    }
}
