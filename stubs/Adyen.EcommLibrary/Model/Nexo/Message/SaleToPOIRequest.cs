// Replacement for the payment client library: a message to the terminal.
namespace Adyen.EcommLibrary.Model.Nexo.Message
{
    public class SaleToPOIRequest
    {
        public MessageHeader MessageHeader { get; set; }
        public object MessagePayload { get; set; }
    }
}
