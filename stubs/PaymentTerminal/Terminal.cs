// Plain stand-in for the payment terminal (a device): an HTTPS server on 127.0.0.1:8443 at /nexo/,
// with a certificate made at start. It reads each message with its key, refuses one it can't read
// (HTTP 403) or one for another terminal id (an EventNotification), and answers diagnosis,
// payment, reversal, transaction status and abort from what the request holds. It contacts
// nothing else.
//   dotnet run --project stubs/PaymentTerminal -- TERMINAL_ID KEY_IDENTIFIER PASSWORD [CARD_MILLISECONDS]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Adyen.EcommLibrary.Model.Nexo;
using Adyen.EcommLibrary.Model.Nexo.Message;
using Adyen.EcommLibrary.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace PaymentTerminal
{
    public class Terminal
    {
        private readonly string terminalId;
        private readonly EncryptionCredentialDetails key;
        private readonly int cardMilliseconds;
        private readonly Dictionary<string, bool> reversedById = new Dictionary<string, bool>();
        private object lastResponse;
        private (string ServiceId, TaskCompletionSource<bool> Abort) pending;
        private int transactionCount;

        public static void Main(string[] args)
        {
            Build(args[0], args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 0).Run();
        }

        public static WebApplication Build(string terminalId, string keyIdentifier, string password, int cardMilliseconds)
        {
            var terminal = new Terminal(terminalId, new EncryptionCredentialDetails { KeyIdentifier = keyIdentifier, Password = password, KeyVersion = 1, AdyenCryptoVersion = 1 }, cardMilliseconds);
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 8443, listen => listen.UseHttps(Certificate())));
            WebApplication app = builder.Build();
            app.MapPost("/nexo/", terminal.AnswerAsync);
            return app;
        }

        private Terminal(string terminalId, EncryptionCredentialDetails key, int cardMilliseconds)
        {
            this.terminalId = terminalId;
            this.key = key;
            this.cardMilliseconds = cardMilliseconds;
        }

        private static X509Certificate2 Certificate()
        {
            using (ECDsa ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            using (X509Certificate2 certificate = new CertificateRequest("CN=127.0.0.1", ecdsa, HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }

        private async Task<IResult> AnswerAsync(HttpRequest http)
        {
            SaleToPOIRequest request;
            try
            {
                request = MessageJson.RequestFromJson(MessageCrypto.Decrypt(await new StreamReader(http.Body).ReadToEndAsync(), key));
            }
            catch (Exception e)
            {
                return Results.Text(e.Message, statusCode: 403);
            }

            object answer = request.MessageHeader.POIID != terminalId
                ? new EventNotification { EventToNotify = "Reject", EventDetails = "message=Unknown+POIID+" + request.MessageHeader.POIID }
                : request.MessagePayload switch
                {
                    DiagnosisRequest _ => new DiagnosisResponse { Response = Success(), HostStatus = new[] { new HostStatus { IsReachableFlag = true } } },
                    PaymentRequest payment => await PayAsync(request.MessageHeader.ServiceID, payment),
                    ReversalRequest reversal => Reverse(reversal.OriginalPOITransaction?.POITransactionID?.TransactionID),
                    TransactionStatusRequest _ => new TransactionStatusResponse
                    {
                        RepeatedMessageResponse = new RepeatedMessageResponse
                        {
                            RepeatedResponseMessageBody = new RepeatedResponseMessageBody { PaymentResponse = lastResponse as PaymentResponse, ReversalResponse = lastResponse as ReversalResponse }
                        }
                    },
                    AbortRequest abort => Abort(abort.MessageReference?.ServiceID),
                    _ => new EventNotification { EventToNotify = "Reject", EventDetails = "message=Unsupported+message" }
                };
            if (answer == null)
                return Results.Ok();
            request.MessageHeader.MessageType = "Response";
            string message = MessageJson.ToJson(new SaleToPOIResponse { MessageHeader = request.MessageHeader, MessagePayload = answer });
            return Results.Text(MessageCrypto.Encrypt(message, key), "application/json");
        }

        private async Task<PaymentResponse> PayAsync(string serviceId, PaymentRequest payment)
        {
            var abort = new TaskCompletionSource<bool>();
            pending = (serviceId, abort);
            // The card step is only a wait of cardMilliseconds, skipped when that is 0. An
            // AbortRequest with the same ServiceID ends the wait early. No card is read, unlike a
            // real terminal.
            bool aborted = cardMilliseconds > 0 && await Task.WhenAny(Task.Delay(cardMilliseconds), abort.Task) == abort.Task;
            string id = DateTime.Now.ToString("yyMMddHHmmss") + Interlocked.Increment(ref transactionCount);
            string paymentType = payment.PaymentData?.PaymentType ?? "Normal";
            var response = new PaymentResponse
            {
                Response = aborted ? new Response { Result = "Failure", ErrorCondition = "Aborted", AdditionalResponse = "message=Transaction+aborted" } : Success(),
                SaleData = new SaleData { SaleTransactionID = payment.SaleData.SaleTransactionID },
                POIData = new POIData { POITransactionID = new TransactionIdentification { TransactionID = id, TimeStamp = DateTime.Now } },
                PaymentResult = new PaymentResult { PaymentType = paymentType }
            };
            if (!aborted)
            {
                AmountsReq amounts = payment.PaymentTransaction.AmountsReq;
                // Every approved payment reports this same masked card with brand "mc" and offline
                // PIN. A real terminal reports the card that was presented and how it was
                // verified.
                const string card = "541333 **** 9999";
                response.PaymentResult.AmountsResp = new AmountsResp { Currency = amounts.Currency, AuthorizedAmount = amounts.RequestedAmount, CashBackAmount = amounts.CashBackAmount };
                response.PaymentResult.AuthenticationMethod = new[] { "OfflinePIN" };
                response.PaymentResult.PaymentInstrumentData = new PaymentInstrumentData
                {
                    CardData = new CardData
                    {
                        MaskedPAN = card,
                        PaymentBrand = "mc",
                        PaymentToken = payment.SaleData.TokenRequestedType == null ? null : new PaymentToken { TokenValue = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)) }
                    }
                };
                var lines = new List<(string, string)> { ("Terminal", terminalId), ("Card", card), ("Type", paymentType), ("Total", Money(amounts.Currency, amounts.RequestedAmount)) };
                if (amounts.CashBackAmount > 0)
                    lines.Add(("Cashback", Money(amounts.Currency, amounts.CashBackAmount.Value)));
                lines.Add(("Transaction", id));
                lines.Add(("APPROVED", ""));
                response.PaymentReceipt = new[] { Receipt("MERCHANT COPY", lines), Receipt("CUSTOMER COPY", lines) };
                lock (reversedById)
                    reversedById[id] = false;
            }
            lastResponse = response;
            return response;
        }

        private ReversalResponse Reverse(string id)
        {
            bool reversed;
            lock (reversedById)
            {
                reversed = id != null && reversedById.TryGetValue(id, out bool before) && !before;
                if (reversed)
                    reversedById[id] = true;
            }
            var response = new ReversalResponse
            {
                Response = reversed ? Success() : new Response { Result = "Failure", ErrorCondition = "NotFound", AdditionalResponse = "message=No+transaction+to+reverse" },
                POIData = new POIData { POITransactionID = new TransactionIdentification { TransactionID = id, TimeStamp = DateTime.Now } }
            };
            lastResponse = response;
            return response;
        }

        private object Abort(string serviceId)
        {
            if (pending.ServiceId == serviceId)
                pending.Abort?.TrySetResult(true);
            return null;
        }

        private static Response Success()
        {
            return new Response { Result = "Success" };
        }

        private static string Money(string currency, decimal amount)
        {
            return currency + " " + amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static PaymentReceipt Receipt(string title, IEnumerable<(string Name, string Value)> lines)
        {
            return new PaymentReceipt
            {
                OutputContent = new OutputContent
                {
                    OutputText = lines.Prepend((Name: title, Value: "")).Select(line => new OutputText { Text = "name=" + Uri.EscapeDataString(line.Name) + "&value=" + Uri.EscapeDataString(line.Value) }).ToArray()
                }
            };
        }
    }
}
