// Replacement for the payment client library: the client, its settings and its transport,
// HttpWebRequest posting one JSON message and reading the answer.
using System.IO;
using System.Net;
using System.Text;

namespace Adyen.EcommLibrary
{
    public class Config
    {
        public string Endpoint { get; set; }
        public string CloudApiEndPoint { get; set; }
        public string HppEndpoint { get; set; }
        public string MerchantAccount { get; set; }
        public string XApiKey { get; set; }
        public bool SkipCertValidation { get; set; }
        /// <summary>Milliseconds a request may take; 0 leaves HttpWebRequest's own.</summary>
        public int Timeout { get; set; }
    }

    public class Client
    {
        public delegate void CallbackLogHandler(string message);

        public event CallbackLogHandler LogCallback;

        public Client(string apiKey, Model.Enum.Environment environment)
        {
            Config = new Config { XApiKey = apiKey };
        }

        public Config Config { get; set; }

        internal void Log(string message)
        {
            LogCallback?.Invoke(message);
        }

        /// <summary>
        /// Posts the body and returns the answer's body. A request that outlasts Config.Timeout
        /// throws WebException("The operation has timed out.").
        /// </summary>
        internal string Post(string url, string body, string apiKey)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            if (Config.Timeout > 0)
                request.Timeout = Config.Timeout;
            if (Config.SkipCertValidation)
                request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            if (apiKey != null)
                request.Headers.Add("x-api-key", apiKey);
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }
}
