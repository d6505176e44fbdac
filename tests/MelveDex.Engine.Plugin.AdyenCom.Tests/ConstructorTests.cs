/*
 * Hand-built terminal messages go through the plug-in's ResponseConstructor and
 * RequestConstructor, and each test checks what comes out. Payment builds one approved payment
 * with fixed ids, card, amounts and two receipts. Each response test changes one part of it, such
 * as the error condition, the payment type or a null member, and checks the resulting
 * TransactionResponse or the exception raised. Receipt texts use the terminal's URL-encoded name
 * and value pairs, and the expected receipt lines are those pairs decoded and laid out 24
 * characters wide. The last two tests check the cancel and pre-auth requests built from the
 * engine's own values.
 */
using System;
using System.Linq;
using Adyen.EcommLibrary.Model.Nexo;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Plugin.AdyenCom.COM;
using Xunit;
using TransactionType = MelveDex.Engine.Domain.EFT.TransactionType;

namespace MelveDex.Engine.Plugin.AdyenCom.Tests
{
    /// <summary>
    /// The terminal's messages as the plug-in builds and reads them, on messages built here.
    /// </summary>
    public class ConstructorTests
    {
        /// <summary>
        /// One constructor, made with 24, serves every response test. The expected receipt lines
        /// below are each 24 characters long.
        /// </summary>
        private readonly ResponseConstructor responses = new ResponseConstructor(24);

        /// <summary>
        /// A null errorCondition gives Result "Success". Any other value gives "Failure" with that
        /// condition. The ids SALE-1 and POI-1, the card, the amounts (12.5 EUR with 2 cashback)
        /// and the token are fixed, so tests can change one member and assert on the rest.
        /// </summary>
        private static PaymentResponse Payment(string errorCondition = null, string additionalResponse = null)
        {
            return new PaymentResponse
            {
                Response = new Response { Result = errorCondition == null ? "Success" : "Failure", ErrorCondition = errorCondition, AdditionalResponse = additionalResponse },
                SaleData = new SaleData { SaleTransactionID = new TransactionIdentification { TransactionID = "SALE-1" } },
                POIData = new POIData { POITransactionID = new TransactionIdentification { TransactionID = "POI-1" } },
                PaymentResult = new PaymentResult
                {
                    PaymentType = "Normal",
                    AuthenticationMethod = new[] { "OfflinePIN", "SignatureCapture" },
                    AmountsResp = new AmountsResp { AuthorizedAmount = 12.5m, Currency = "EUR", CashBackAmount = 2m },
                    PaymentInstrumentData = new PaymentInstrumentData
                    {
                        CardData = new CardData { MaskedPAN = "541333 **** 9999", PaymentBrand = "mc", PaymentToken = new PaymentToken { TokenValue = "TOKEN" } }
                    }
                },
                PaymentReceipt = new[] { Receipt("Merchant%20copy"), Receipt("Customer%20copy") }
            };
        }

        /// <summary>
        /// Each receipt has a title line with an empty value and a Total line. The title comes in
        /// already percent-encoded, as in "Merchant%20copy", the same way the value is encoded as
        /// "EUR%2012.50".
        /// </summary>
        private static PaymentReceipt Receipt(string title)
        {
            return new PaymentReceipt
            {
                OutputContent = new OutputContent
                {
                    OutputText = new[] { new OutputText { Text = "name=" + title + "&value=" }, new OutputText { Text = "name=Total&value=EUR%2012.50" } }
                }
            };
        }

        /// <summary>
        /// The wrapper has no MessageHeader, so these tests expect the constructor to read only the
        /// payload.
        /// </summary>
        private static SaleToPOIResponse Message(object payload)
        {
            return new SaleToPOIResponse { MessagePayload = payload };
        }

        /// <summary>
        /// Nests the body two levels down, the way a TransactionStatusResponse carries a repeated
        /// reply.
        /// </summary>
        private static SaleToPOIResponse Status(RepeatedResponseMessageBody body)
        {
            return Message(new TransactionStatusResponse { RepeatedMessageResponse = new RepeatedMessageResponse { RepeatedResponseMessageBody = body } });
        }

        [Fact]
        public void An_approved_purchase_carries_its_card_amounts_and_both_receipts_at_the_width()
        {
            // TransactionId is expected from SaleData (SALE-1), and EFTTransactionId from POIData
            // (POI-1). With OfflinePIN and SignatureCapture both listed, Pin is expected. The
            // title "Merchant%20copy" decodes to "Merchant copy": 13 characters plus 11 spaces
            // make 24. "Total" and "EUR 12.50" are pushed apart: 5 characters, 10 spaces and 9
            // characters make 24.
            TransactionResponse response = responses.ConstructTransactionResponse(Message(Payment()), TransactionType.Purchase);

            Assert.Equal(AuthorizationStatus.Approved, response.AuthorizationStatus);
            Assert.Equal(ResultCode.Success, response.ResultCode);
            Assert.Equal(TransactionType.Purchase, response.TransactionType);
            Assert.Equal(("SALE-1", "POI-1"), (response.TransactionId, response.EFTTransactionId));
            Assert.Equal(("541333 **** 9999", "mc", "TOKEN"), (response.MaskedCardNumber, response.CardIssuer, response.Token));
            Assert.Equal(EFTVerificationMethod.Pin, response.VerificationMethod);
            Assert.Equal((12.5m, 2m, CurrencyCode.EUR), (response.AmountBreakdown.TotalAmount, response.AmountBreakdown.CashbackAmount, response.AmountBreakdown.CurrencyCode));
            Assert.Equal(new[] { "Merchant copy           ", "Total          EUR 12.50" }, response.MerchantReceipt.Lines);
            Assert.Equal(new[] { "Customer copy           ", "Total          EUR 12.50" }, response.CustomerReceipt.Lines);
        }

        [Fact]
        public void A_declined_payment_is_a_failure_and_a_refund_is_read_from_its_payment_type()
        {
            // An error condition of Refusal is expected to give the decline status and Failure.
            PaymentResponse payment = Payment("Refusal");
            payment.PaymentResult.PaymentType = "Refund";
            payment.PaymentResult.AmountsResp.Currency = "QQQ";

            // Purchase is passed in, but the payment type "Refund" is expected to decide
            // TransactionType. Currency "QQQ" is expected to come out as XXX, the AmountBreakdown
            // default.
            TransactionResponse response = responses.ConstructTransactionResponse(Message(payment), TransactionType.Purchase);

            Assert.Equal(AuthorizationStatus.ErrorCanceledClientSystemDecline, response.AuthorizationStatus);
            Assert.Equal(ResultCode.Failure, response.ResultCode);
            Assert.Equal(TransactionType.Refund, response.TransactionType);
            Assert.Equal(CurrencyCode.XXX, response.AmountBreakdown.CurrencyCode);
        }

        [Fact]
        public void An_aborted_payment_is_cancelled_without_reading_its_card()
        {
            PaymentResponse payment = Payment("Aborted");
            payment.PaymentResult.PaymentInstrumentData.CardData = null;
            payment.PaymentReceipt = null;

            // An Aborted condition gives CancelButContinue and no exception, even with CardData
            // and receipts null. The terminal's transaction id is still taken from POIData.
            TransactionResponse response = responses.ConstructTransactionResponse(Message(payment), TransactionType.Purchase);

            Assert.Equal(AuthorizationStatus.CancelButContinue, response.AuthorizationStatus);
            Assert.Equal("POI-1", response.EFTTransactionId);
        }

        [Fact]
        public void A_void_is_read_from_the_reversal_response()
        {
            var reversal = new ReversalResponse
            {
                Response = new Response { Result = "Success" },
                POIData = new POIData { POITransactionID = new TransactionIdentification { TransactionID = "POI-1" } }
            };

            // For a void, the reversal payload supplies the result and the terminal transaction
            // id.
            TransactionResponse response = responses.ConstructTransactionResponse(Message(reversal), TransactionType.Void);

            Assert.Equal((TransactionType.Void, ResultCode.Success, "POI-1"), (response.TransactionType, response.ResultCode, response.EFTTransactionId));
        }

        [Fact]
        public void A_status_reply_gives_the_repeated_payment_and_an_unreadable_one_a_failure_with_its_message()
        {
            // The repeated PaymentResponse inside the status reply is expected to read like a
            // direct payment.
            TransactionResponse repeated = responses.ConstructStatusResponse(Status(new RepeatedResponseMessageBody { PaymentResponse = Payment() }));
            Assert.Equal(("POI-1", AuthorizationStatus.Approved), (repeated.EFTTransactionId, repeated.AuthorizationStatus));

            // Result stays "Success" here because no error condition is given. The reply still
            // counts as unreadable once POIData is null.
            PaymentResponse broken = Payment(additionalResponse: "message=card+removed");
            broken.PaymentResult.PaymentType = "Refund";
            broken.POIData = null;
            // The fallback is expected to be a Failure that keeps the Refund payment type. It also
            // keeps the AdditionalResponse text exactly as sent, still encoded
            // ("message=card+removed"), as EftMessage.
            TransactionResponse fallback = responses.ConstructStatusResponse(Status(new RepeatedResponseMessageBody { PaymentResponse = broken }));

            Assert.Equal((ResultCode.Failure, TransactionType.Refund, "message=card+removed"), (fallback.ResultCode, fallback.TransactionType, fallback.EftMessage));
        }

        [Fact]
        public void Unreadable_replies_raise_the_error_their_message_names()
        {
            // The cashback case is recognised from the transactionType value in
            // AdditionalResponse, with no receipts present.
            PaymentResponse cashback = Payment("Refusal", "refusalReason=Not+allowed&transactionType=GOODS_SERVICES_WITH_CASHBACK");
            cashback.PaymentReceipt = null;
            // This is an EventNotification, not a payment, and it is expected to raise an
            // EAException rather than an EFTException.
            var noDevice = new EventNotification { EventDetails = "message=Failed+to+send+message+to+POI.+There+may+be+a+network+issue+or+it+may+not+have+the+websocket+connected" };
            var noId = new ReversalResponse { Response = new Response { Result = "Failure", AdditionalResponse = "message=Missing+or+malformed+POITransactionID.TansactionID" } };
            // This refusal carries a message and an empty receipt array. Unlike the declined
            // payment above, it is expected to raise an exception instead of giving a response.
            PaymentResponse other = Payment("Refusal", "message=Unknown+card");
            other.PaymentReceipt = new PaymentReceipt[0];

            Assert.Equal(EFTException.EFTErrorCode.CashBackNotSupported,
                Assert.Throws<EFTException>(() => responses.ConstructTransactionResponse(Message(cashback), TransactionType.Purchase)).ErrorCode);
            Assert.Equal(EAException.EAErrorCode.DeviceIsNotFound,
                Assert.Throws<EAException>(() => responses.ConstructTransactionResponse(Message(noDevice), TransactionType.Purchase)).ErrorCode);
            Assert.Equal(EFTException.EFTErrorCode.InvalidEFTTransactionId,
                Assert.Throws<EFTException>(() => responses.ConstructTransactionResponse(Message(noId), TransactionType.Void)).ErrorCode);
            EFTException unknown = Assert.Throws<EFTException>(() => responses.ConstructTransactionResponse(Message(other), TransactionType.Purchase));
            Assert.Equal(EFTException.EFTErrorCode.GeneralError, unknown.ErrorCode);
            // The exception message holds the decoded text "Unknown card" rather than
            // "Unknown+card".
            Assert.Contains("Unknown card", unknown.Message);
        }

        [Fact]
        public void A_cancel_names_the_previous_request_and_gets_a_service_id_of_its_own()
        {
            // LastServiceId is preset to stand for the payment that is running.
            var requests = new RequestConstructor { LastServiceId = "PREVIOUS" };

            var cancel = requests.ConstructCancelRequest("POI", "SALE");

            var abort = (AbortRequest)cancel.MessagePayload;
            // The AbortRequest points back at the previous ServiceID, with category Payment and
            // the given SaleID.
            Assert.Equal(("PREVIOUS", "Payment", "SALE"), (abort.MessageReference.ServiceID, abort.MessageReference.MessageCategory, abort.MessageReference.SaleID));
            // The cancel gets a fresh ServiceID in its header. That ServiceID is also stored as
            // LastServiceId, so a later cancel would reference the cancel itself.
            Assert.Equal(requests.LastServiceId, cancel.MessageHeader.ServiceID);
            Assert.NotEqual("PREVIOUS", cancel.MessageHeader.ServiceID);
            Assert.Equal(("Abort", "POI"), (cancel.MessageHeader.MessageCategory, cancel.MessageHeader.POIID));
        }

        [Fact]
        public void A_pre_auth_asks_for_a_recurring_contract_and_keeps_it_when_gratuity_is_asked_for()
        {
            var requests = new RequestConstructor();
            var preAuth = new PurchaseRequest { TransactionId = "T7", AmountBreakdown = new AmountBreakdown { TotalAmount = 20m, CashbackAmount = 5m, CurrencyCode = CurrencyCode.NOK } };

            // The TransactionId "T7" becomes shopperReference. The amounts pass through unchanged:
            // NOK, 20 requested and 5 cashback.
            var payment = (PaymentRequest)requests.ConstructPreAuthRequest(preAuth, "POI", "SALE").MessagePayload;
            Assert.Equal("shopperReference=T7&recurringContract=RECURRING&authorisationType=PreAuth", payment.SaleData.SaleToAcquirerData);
            Assert.Equal(("NOK", 20m, 5m), (payment.PaymentTransaction.AmountsReq.Currency, payment.PaymentTransaction.AmountsReq.RequestedAmount, payment.PaymentTransaction.AmountsReq.CashBackAmount));

            preAuth.AskGratuity = true;
            // The same constructor is used again. Asking for gratuity adds only
            // "&tenderOption=AskGratuity" to the end of the same acquirer data.
            payment = (PaymentRequest)requests.ConstructPreAuthRequest(preAuth, "POI", "SALE").MessagePayload;
            Assert.Equal("shopperReference=T7&recurringContract=RECURRING&authorisationType=PreAuth&tenderOption=AskGratuity", payment.SaleData.SaleToAcquirerData);
        }
    }
}
