// Replacement for the payment client library: the terminal messages as JSON,
// {"SaleToPOIRequest":{"MessageHeader":{...},"PaymentRequest":{...}}}, the payload under its
// class name and null members left out.
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Adyen.EcommLibrary.Model.Nexo.Message;

namespace Adyen.EcommLibrary.Model.Nexo
{
    public static class MessageJson
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        public static string ToJson(SaleToPOIRequest request)
        {
            return Write(nameof(SaleToPOIRequest), request.MessageHeader, request.MessagePayload);
        }

        public static string ToJson(SaleToPOIResponse response)
        {
            return Write(nameof(SaleToPOIResponse), response.MessageHeader, response.MessagePayload);
        }

        public static SaleToPOIRequest RequestFromJson(string json)
        {
            var request = new SaleToPOIRequest();
            request.MessagePayload = Read(json, nameof(SaleToPOIRequest), out MessageHeader header);
            request.MessageHeader = header;
            return request;
        }

        public static SaleToPOIResponse ResponseFromJson(string json)
        {
            var response = new SaleToPOIResponse();
            response.MessagePayload = Read(json, nameof(SaleToPOIResponse), out MessageHeader header);
            response.MessageHeader = header;
            return response;
        }

        private static string Write(string envelope, MessageHeader header, object payload)
        {
            var body = new JsonObject { ["MessageHeader"] = JsonSerializer.SerializeToNode(header, Options) };
            if (payload != null)
                body[payload.GetType().Name] = JsonSerializer.SerializeToNode(payload, payload.GetType(), Options);
            return new JsonObject { [envelope] = body }.ToJsonString();
        }

        private static object Read(string json, string envelope, out MessageHeader header)
        {
            JsonObject body = JsonNode.Parse(json)[envelope].AsObject();
            header = body["MessageHeader"].Deserialize<MessageHeader>(Options);
            var payload = body.FirstOrDefault(member => member.Key != "MessageHeader");
            var type = typeof(MessageHeader).Assembly.GetType(typeof(MessageHeader).Namespace + "." + payload.Key);
            return type == null ? null : payload.Value.Deserialize(type, Options);
        }
    }
}
