/*
 * Builds the Nexo SaleToPOIRequest messages the plugin sends to an Adyen terminal for payments,
 * pre-authorisations, refunds, voids, status lookups and aborts, plus one recurring-details
 * request. Each terminal message starts from DefaultRequest, which fills the shared header and
 * overwrites LastServiceId with a new time-based service ID. The public method then sets the
 * message category and payload. Because LastServiceId is instance state written on every build,
 * ConstructCancelRequest must run after the request it aborts and before any other request is
 * built on the same instance. Every terminal builder logs any exception and rethrows it unchanged.
 */
using System;
using MelveDex.Engine.Domain.EFT;
using Adyen.EcommLibrary.Model.Nexo.Message;
using Adyen.EcommLibrary.Model.Reccuring;
using Adyen.EcommLibrary.Model.Nexo;
using MelveDex.Engine.Domain.Services;

namespace MelveDex.Engine.Plugin.AdyenCom.COM
{
    /// <summary>
    /// Builds the terminal messages; every request goes through DefaultRequest, which stamps
    /// a new service ID and stores it in LastServiceId.
    /// </summary>
    internal class RequestConstructor
    {
        /// <summary>
        /// Holds the service ID from the most recent DefaultRequest call. ConstructCancelRequest
        /// reads it to point the abort at the previous request, so another build in between would
        /// change which request is aborted.
        /// </summary>
        public string LastServiceId { get; set; }

        #region public methods

        /// <summary>
        /// Builds a plain purchase whose sale reference and sale transaction ID are both the
        /// caller's TransactionId, requesting a transaction token for the total amount in the given
        /// currency.
        /// </summary>
        public SaleToPOIRequest ConstructPaymentRequest(PurchaseRequest requestData, string terminalId, string saleId)
        {
            try
            {
                var saleMessage = DefaultRequest(terminalId, saleId);
                saleMessage.MessageHeader.MessageCategory = "Payment";
                saleMessage.MessagePayload = new PaymentRequest
                {
                    SaleData = new SaleData
                    {
                        SaleReferenceID = requestData.TransactionId,
                        SaleTransactionID = new TransactionIdentification
                        {
                            TransactionID = requestData.TransactionId,
                            TimeStamp = DateTime.Now
                        },
                        TokenRequestedType = "Transaction"
                    },
                    PaymentTransaction = new PaymentTransaction
                    {                        
                        AmountsReq = new AmountsReq
                        {
                            Currency = requestData.AmountBreakdown.CurrencyCode.ToString(),
                            RequestedAmount = requestData.AmountBreakdown.TotalAmount,
                        }
                    }
                };

                // Cashback is set only when positive, so a zero or negative amount leaves
                // CashBackAmount unset on the message.
                if (requestData.AmountBreakdown.CashbackAmount > 0)
                {
                    (saleMessage.MessagePayload as PaymentRequest).PaymentTransaction.AmountsReq.CashBackAmount = requestData.AmountBreakdown.CashbackAmount;
                }

                // This assigns the acquirer data outright, so a purchase with gratuity carries
                // only the tender option, while the pre-auth path appends it to existing data.
                if (requestData.AskGratuity)
                {
                    (saleMessage.MessagePayload as PaymentRequest).SaleData.SaleToAcquirerData = "tenderOption=AskGratuity";
                }

                return saleMessage;
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, e.Message);
                // A bare throw keeps the original stack trace after logging.
                throw;
            }
        }

        /// <summary>
        /// Builds a pre-authorisation that also asks for a recurring contract keyed by
        /// TransactionId. With TransactionId "T1" and shopperReference "a@b", the acquirer data
        /// becomes
        /// "shopperReference=T1&amp;recurringContract=RECURRING&amp;authorisationType=PreAuth&amp;shopperEmail=a@b"
        /// and the token type is "Customer". With the default empty shopperReference, the
        /// shopperEmail part is dropped and the token type is "Transaction". A null
        /// shopperReference fails on Length, and that exception is logged and rethrown.
        /// </summary>
        public SaleToPOIRequest ConstructPreAuthRequest(PurchaseRequest requestData, string terminalId, string saleId, string shopperReference = "")
        {
            try
            {
                var saleMessage = DefaultRequest(terminalId, saleId);
                saleMessage.MessageHeader.MessageCategory = "Payment";
                saleMessage.MessagePayload = new PaymentRequest
                {
                    SaleData = new SaleData
                    {
                        SaleReferenceID = requestData.TransactionId,
                        SaleToAcquirerData = string.Format("{0}={1}", "shopperReference",requestData.TransactionId)
                                             + string.Format("&{0}={1}", "recurringContract", "RECURRING")
                                             + string.Format("&{0}={1}", "authorisationType", "PreAuth")
                                             + (shopperReference.Length > 0 ? string.Format("&{0}={1}", "shopperEmail", shopperReference): string.Empty),
                        SaleTransactionID = new TransactionIdentification
                        {
                            TransactionID = requestData.TransactionId,
                            TimeStamp = DateTime.Now
                        },
                        TokenRequestedType = shopperReference.Length > 0 ? "Customer": "Transaction"
                    },
                    PaymentTransaction = new PaymentTransaction
                    {
                        AmountsReq = new AmountsReq
                        {
                            Currency = requestData.AmountBreakdown.CurrencyCode.ToString(),
                            RequestedAmount = requestData.AmountBreakdown.TotalAmount,
                        }
                    }
                };

                // Same cashback rule as the purchase: only a positive amount is sent.
                if (requestData.AmountBreakdown.CashbackAmount > 0)
                {
                    (saleMessage.MessagePayload as PaymentRequest).PaymentTransaction.AmountsReq.CashBackAmount = requestData.AmountBreakdown.CashbackAmount;
                }

                // When gratuity is asked for, the tender option is added to the shopperReference,
                // recurringContract and authorisationType string built above.
                if (requestData.AskGratuity)
                {
                    (saleMessage.MessagePayload as PaymentRequest).SaleData.SaleToAcquirerData += "&tenderOption=AskGratuity";
                }

                return saleMessage;
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds a recurring-details lookup for a merchant account and shopper reference without
        /// going through DefaultRequest. It therefore leaves LastServiceId unchanged and has no
        /// logging wrapper.
        /// </summary>
        public RecurringDetailsRequest ConstructDelayedRequest(string merchantId, string originalReference)
        {
            return new RecurringDetailsRequest
            {
                MerchantAccount = merchantId,
                ShopperReference = originalReference
            };
        }

        /// <summary>
        /// Builds a refund as a Payment-category request marked with PaymentType "Refund". No token
        /// is requested, and any cashback or gratuity on the input is not sent.
        /// </summary>
        public SaleToPOIRequest ConstructRefundRequest(RefundRequest requestData, string terminalId, string saleId)
        {
            try
            {
                var saleMessage = DefaultRequest(terminalId, saleId);
                saleMessage.MessageHeader.MessageCategory = "Payment";
                saleMessage.MessagePayload = new PaymentRequest
                {
                    SaleData = new SaleData
                    {
                        SaleReferenceID = requestData.TransactionId,
                        SaleTransactionID = new TransactionIdentification
                        {
                            TransactionID = requestData.TransactionId,
                            TimeStamp = DateTime.Now
                        },
                        TokenRequestedType = null
                    },
                    PaymentTransaction = new PaymentTransaction
                    {
                        AmountsReq = new AmountsReq
                        {
                            Currency = requestData.AmountBreakdown.CurrencyCode.ToString(),
                            RequestedAmount = requestData.AmountBreakdown.TotalAmount
                        }
                    },
                    PaymentData = new PaymentData
                    {
                        PaymentType = "Refund"
                    }
                };

                return saleMessage;
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds a reversal that identifies the transaction to cancel by the terminal-side
        /// EFTTransactionId, not the sale TransactionId. The timestamp is the time the reversal is
        /// built.
        /// </summary>
        public SaleToPOIRequest ConstructVoidRequest(VoidRequest requestData, string terminalId, string saleId)
        {
            try
            {
                var saleMessage = DefaultRequest(terminalId, saleId);
                saleMessage.MessageHeader.MessageCategory = "Reversal";
                saleMessage.MessagePayload = new ReversalRequest
                {
                    OriginalPOITransaction = new OriginalPOITransaction
                    {
                        POITransactionID = new TransactionIdentification
                        {
                            TransactionID = requestData.EFTTransactionId,
                            TimeStamp = DateTime.Now
                        }
                    },
                    ReversalReason = "MerchantCancel"
                };

                return saleMessage;
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Asks the terminal for the status of a transaction identified only by sale ID, requesting
        /// both cashier and customer receipts. The reply is read by
        /// ResponseConstructor.ConstructStatusResponse.
        /// </summary>
        public SaleToPOIRequest ConstructGetTransactionRequest(string terminalId, string saleId)
        {
            try
            {
                var message = DefaultRequest(terminalId, saleId);
                message.MessageHeader.MessageCategory = "TransactionStatus";

                message.MessagePayload = new TransactionStatusRequest
                {
                    MessageReference = new MessageReference
                    {
                        SaleID = saleId,
                    },
                    DocumentQualifier = new[] { "CashierReceipt", "CustomerReceipt" },
                    ReceiptReprintFlag = true
                };

                return message;
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, e.Message);
                throw;
            }
        }

        public SaleToPOIRequest ConstructCancelRequest(string terminalId, string saleId)
        {
            try
            {
                // This is captured before DefaultRequest, which would overwrite LastServiceId with
                // the abort's own ID. The abort then references the earlier request's service ID
                // under category Payment, so it targets whatever was built last on this instance.
                var oldServiceId = this.LastServiceId;
                var message = DefaultRequest(terminalId, saleId);
                message.MessageHeader.MessageCategory = "Abort";

                message.MessagePayload = new AbortRequest
                {
                    AbortReason = "MerchantAbort",
                    MessageReference = new MessageReference
                    {
                        SaleID = saleId,
                        ServiceID = oldServiceId,
                        MessageCategory = "Payment"
                    }
                };
                return message;
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, e.Message);
                throw;
            }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Creates the header shared by all terminal messages: protocol version 3.0, class Service,
        /// type Request, with the terminal ID as POIID and the sale ID as SaleID.
        /// </summary>
        private SaleToPOIRequest DefaultRequest(string terminalId, string saleId)
        {
            //Referance for supported request type of CT
            //http://download.adyen.com/POS/CloudCT/docs/Nexo_message_format_1.8.1.html#ImplementedMessageMethods
            LastServiceId = DateTime.Now.ToString("ddHHmmss");
            // The service ID is the local time formatted "ddHHmmss", so a request built on day 14
            // at 09:05:07 gets "14090507". The same value goes into both the header and
            // LastServiceId.
            var request = new SaleToPOIRequest()
            {
                MessageHeader = new MessageHeader()
                {
                    ProtocolVersion = "3.0",
                    MessageClass = "Service",
                    MessageType = "Request",
                    ServiceID = LastServiceId,
                    SaleID = saleId,
                    POIID = terminalId
                }
            };
            return request;
        }

        #endregion
    }
}
