/*
 * Turns Adyen Nexo SaleToPOIResponse messages into the engine's TransactionResponse, both for
 * direct payment and reversal replies and for transaction-status replies that wrap one of them.
 * ConstructTransactionResponse and ConstructStatusResponse pick the payload type and hand it to
 * ProcessTransactionResponse, ProcessCanceledTransactionResponse or ProcessVoidResponse. These map
 * result codes, transaction types, amounts and receipts through the small Get helpers and
 * CreateDefaultReceipt. Failures go to HandleError, which reads the terminal's error text, throws
 * on every path, and chooses an EAException or EFTException code from phrases in that text.
 */
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;
using System;
using System.Web;
using MelveDex.Engine.Domain.EFT;
using Adyen.EcommLibrary.Model.Nexo;
using TransactionType = MelveDex.Engine.Domain.EFT.TransactionType;


namespace MelveDex.Engine.Plugin.AdyenCom.COM
{
    internal class ResponseConstructor
    {
        /// <summary>
        /// Line width passed to ReceiptService when laying out each receipt line.
        /// </summary>
        private readonly int receiptWidth;
        #region public methods

        public ResponseConstructor(int receiptWidth)
        {
            this.receiptWidth = receiptWidth;
        }

        /// <summary>
        /// The payload type comes from the caller's transaction type, not from the payload itself:
        /// Void expects a ReversalResponse and anything else a PaymentResponse. A payload of the
        /// other type makes the cast throw, and the catch sends it to HandleError.
        /// </summary>
        public TransactionResponse ConstructTransactionResponse(SaleToPOIResponse adyenResponse, TransactionType type)
        {
            try
            {
                if (type == TransactionType.Void)
                {
                    ReversalResponse reversalResponse = (ReversalResponse) adyenResponse.MessagePayload;
                    return ProcessVoidResponse(reversalResponse, type);                           
                }
                else
                {
                    PaymentResponse paymentResponse = (PaymentResponse) adyenResponse.MessagePayload;
                    return ProcessTransactionResponse(paymentResponse, type);
                }
            }
            catch (Exception exception)
            {
                // HandleError throws on every path, so the caller receives its mapped exception.
                // This also covers the EFTException that ProcessTransactionResponse raises for
                // unexpected data.
                HandleError(exception, adyenResponse);
                return null;
            }
        }

        /// <summary>
        /// Reads a status reply. A wrapped ReversalResponse is mapped as a void; otherwise the
        /// wrapped PaymentResponse is mapped, with Purchase as the fallback when the terminal gives
        /// no payment type.
        /// </summary>
        public TransactionResponse ConstructStatusResponse(SaleToPOIResponse adyenResponse)
        {
            try
            {
                if (adyenResponse.MessagePayload is TransactionStatusResponse && ((TransactionStatusResponse) adyenResponse.MessagePayload).RepeatedMessageResponse.RepeatedResponseMessageBody.ReversalResponse != null)
                {
                    var reversalResponse = ((TransactionStatusResponse)adyenResponse.MessagePayload).RepeatedMessageResponse.RepeatedResponseMessageBody.ReversalResponse;
                    return ProcessVoidResponse(reversalResponse, TransactionType.Void);
                }
                var paymentResponse = ((TransactionStatusResponse) adyenResponse.MessagePayload).RepeatedMessageResponse.RepeatedResponseMessageBody.PaymentResponse;
                return ProcessTransactionResponse(paymentResponse, TransactionType.Purchase);
            }
            catch (Exception)
            {
                // A payload that is not a status reply makes the cast above throw, skips this
                // block, and ends in the fatal log and a ResponseError. For a status reply, a
                // failed mapping still yields a declined failure response carrying the terminal's
                // AdditionalResponse as EftMessage.
                if (adyenResponse.MessagePayload is TransactionStatusResponse)
                {
                    try
                    {
                        var body = ((TransactionStatusResponse) adyenResponse.MessagePayload).RepeatedMessageResponse.RepeatedResponseMessageBody;
                        var response = new TransactionResponse
                                       {
                                           AuthorizationStatus = AuthorizationStatus.ErrorCanceledClientSystemDecline,
                                           ResultCode = ResultCode.Failure
                                       };
                        // If the body holds neither a reversal nor a payment, the response is
                        // returned with only the declined status and failure result, and the
                        // transaction type left at its default.
                        if (body.ReversalResponse != null)
                        {
                            response.EftMessage = body.ReversalResponse.Response.AdditionalResponse;
                            response.TransactionType = TransactionType.Void;
                        }
                        else if (body.PaymentResponse != null)
                        {
                            string paymentType = body.PaymentResponse.PaymentResult.PaymentType;
                            response.EftMessage = body.PaymentResponse.Response.AdditionalResponse;
                            response.TransactionType = string.IsNullOrEmpty(paymentType)? TransactionType.Purchase : GetTransactionType(paymentType);
                        }
                        return response;
                    }
                    catch(Exception exception)
                    {
                        // Errors while building this fallback, such as a missing Response or
                        // PaymentResult, are mapped and thrown by HandleError.
                        HandleError(exception,adyenResponse);
                        return null;
                    }

                }
                Logger.Log(LoggingLevel.Fatal, "Received unknown response from the device, got: " + adyenResponse.MessagePayload.GetType() + " Expected: TransactionStatusResponse");
                throw new EFTException(EFTException.EFTErrorCode.ResponseError,
                    "Received unknown response from the device, got: " + adyenResponse.MessagePayload.GetType() + " Expected: TransactionStatusResponse");
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Unwraps a status reply by replacing the caller's MessagePayload with the inner reversal,
        /// payment or generic payload, in that order of preference, so the type checks below see
        /// the real reply. This changes the response object that was passed in.
        /// </summary>
        private void HandleError(Exception e, SaleToPOIResponse adyenResponse)
        {
            string eftMessage = string.Empty;
            if (adyenResponse.MessagePayload is TransactionStatusResponse)
            {
                var repeatedResponse = ((TransactionStatusResponse) adyenResponse.MessagePayload).RepeatedMessageResponse.RepeatedResponseMessageBody;
                if (repeatedResponse.ReversalResponse != null)
                    adyenResponse.MessagePayload = repeatedResponse.ReversalResponse;
                else if (repeatedResponse.PaymentResponse != null)
                    adyenResponse.MessagePayload = repeatedResponse.PaymentResponse;
                else if(repeatedResponse.MessagePayload != null)
                    adyenResponse.MessagePayload = repeatedResponse.MessagePayload;
            }

            // EventDetails is appended as-is. Payment and reversal texts are instead the error
            // condition plus the URL-decoded AdditionalResponse.
            if (adyenResponse.MessagePayload is EventNotification)
            {
                eftMessage += ((EventNotification)adyenResponse.MessagePayload).EventDetails;
            }
            else if (adyenResponse.MessagePayload is PaymentResponse)
            {
                eftMessage += "ErrorCondition: " + ((PaymentResponse)adyenResponse.MessagePayload).Response.ErrorCondition + "\n";
                eftMessage += HttpUtility.UrlDecode(((PaymentResponse)adyenResponse.MessagePayload).Response.AdditionalResponse);

            }
            else if (adyenResponse.MessagePayload is ReversalResponse)
            {
                eftMessage += "ErrorCondition: " + ((ReversalResponse)adyenResponse.MessagePayload).Response.ErrorCondition + "\n";
                eftMessage += HttpUtility.UrlDecode(((ReversalResponse)adyenResponse.MessagePayload).Response.AdditionalResponse);
            }

            // The phrases are tested in this order, and the first match decides the exception:
            // device not found, then cashback not supported, then the malformed-request family,
            // else a general error. Each message combines the terminal text with the original
            // exception's message.
            if (eftMessage.Contains("Failed+to+send+message+to+POI.+There+may+be+a+network+issue+or+it+may+not+have+the+websocket+connected"))
            {
                Logger.Log(LoggingLevel.Error, "Could not connect to device\nAdyen " + eftMessage + "\nException message: " + e.Message);
                throw new EAException(EAException.EAErrorCode.DeviceIsNotFound, "Could not connect to device\nAdyen " + eftMessage + "\nException message: " + e.Message);
            }
            else if (eftMessage.Contains("transactionType=GOODS_SERVICES_WITH_CASHBACK"))
            {
                Logger.Log(LoggingLevel.Error, "Card does not support cashback\nAdyen " + eftMessage + "\nException message: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.CashBackNotSupported, "Card does not support cashback\nAdyen " + eftMessage + "\nException message: " + e.Message);
            }
            else if (eftMessage.Contains("Missing or malformed"))
            {
                // Within malformed requests, only the POITransactionID phrase gets its own code,
                // InvalidEFTTransactionId; any other malformed field becomes a GeneralError.
                if(eftMessage.Contains("Missing or malformed POITransactionID.TansactionID"))
                {
                    Logger.Log(LoggingLevel.Error, "Missing EFTTransactionID " + eftMessage + "\nException message: " + e.Message);
                    throw new EFTException(EFTException.EFTErrorCode.InvalidEFTTransactionId, "Adyen does not support empty or wrong EFTTransactionID " + eftMessage + "\nException message: " + e.Message);
                }
                else
                {
                    Logger.Log(LoggingLevel.Error, "Missing or malformed request\nAdyen message: " + eftMessage + "\nException message: " + e.Message);
                    throw new EFTException(EFTException.EFTErrorCode.GeneralError, "Missing or malformed request\nAdyen message: " + eftMessage + "\nException message: " + e.Message);
                }
            }
            else
            {
                Logger.Log(LoggingLevel.Error, "Could not parse payment response: \nAdyen message:" + eftMessage + "\nException message: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.GeneralError,
                "Could not parse response: \n" + eftMessage + "\nException message: " + e.Message);
            }
        }

        /// <summary>
        /// Maps a full payment reply. An Aborted or Cancel error condition is handled before the
        /// try block, so failures on the cancelled path are not wrapped as ResponseError here. Any
        /// other exception, such as missing card data or receipts, is logged and rethrown as a
        /// ResponseError.
        /// </summary>
        private TransactionResponse ProcessTransactionResponse(PaymentResponse paymentResponse, TransactionType type)
        {
            PaymentResult paymentResult = paymentResponse.PaymentResult;
            SaleData saleData = paymentResponse.SaleData;
            POIData poiData = paymentResponse.POIData;
            Response response = paymentResponse.Response;
            var transactionResponse = new TransactionResponse();

            if (response.ErrorCondition == "Aborted" || response.ErrorCondition == "Cancel")
            {
                return ProcessCanceledTransactionResponse(paymentResponse, type);
            }

            try
            {
                transactionResponse.TransactionId = saleData.SaleTransactionID.TransactionID;
                transactionResponse.EFTTransactionId = poiData.POITransactionID.TransactionID;

                // The terminal's payment type wins when present; the caller's type is only a
                // fallback for a null or empty value.
                transactionResponse.TransactionType = string.IsNullOrEmpty(paymentResult.PaymentType) ? type : GetTransactionType(paymentResult.PaymentType);
                // Any non-empty error condition counts as a decline; approval is signalled only by
                // its absence.
                transactionResponse.AuthorizationStatus = GetAuthStatus(response.ErrorCondition);
                transactionResponse.MaskedCardNumber = paymentResult.PaymentInstrumentData.CardData.MaskedPAN;
                transactionResponse.ResultCode = GetResultCode(response.Result);

                transactionResponse.VerificationMethod = GetVerificationMethod(paymentResult.AuthenticationMethod);

                transactionResponse.AmountBreakdown = new AmountBreakdown();

                // Total and currency come from the authorised amount, and without AmountsResp the
                // breakdown keeps its defaults. Tip and cashback are copied only when the terminal
                // sends them.
                if(paymentResult.AmountsResp!=null)
                {
                    transactionResponse.AmountBreakdown.TotalAmount = paymentResult.AmountsResp.AuthorizedAmount;
                    transactionResponse.AmountBreakdown.CurrencyCode = CurrencyCodeService.Instance.GetCurrencyCode(paymentResult.AmountsResp.Currency);
                }
                if (paymentResult.AmountsResp?.TipAmount != null) transactionResponse.AmountBreakdown.TipAmount = paymentResult.AmountsResp.TipAmount.Value;
                if (paymentResult.AmountsResp?.CashBackAmount != null) transactionResponse.AmountBreakdown.CashbackAmount = paymentResult.AmountsResp.CashBackAmount.Value;

                if (!string.IsNullOrEmpty(paymentResult.PaymentInstrumentData.CardData.PaymentBrand)) transactionResponse.CardIssuer = paymentResult.PaymentInstrumentData.CardData.PaymentBrand;
                if (!string.IsNullOrEmpty(paymentResult.PaymentInstrumentData.CardData.PaymentToken?.TokenValue)) transactionResponse.Token = paymentResult.PaymentInstrumentData.CardData.PaymentToken.TokenValue;

                // Expects the receipt array to hold the merchant copy at index 0 and the customer
                // copy at index 1. A shorter array throws and becomes a ResponseError.
                transactionResponse.CustomerReceipt = CreateCustomerReceipt(paymentResponse.PaymentReceipt);
                transactionResponse.MerchantReceipt = CreateMerchantReceipt(paymentResponse.PaymentReceipt);

            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, "Unable to construct TransactionResponse from Adyen PaymentResponse" + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.ResponseError,
                            "Unexpected data received from adyen",e);
            }

            return transactionResponse;
        }

        /// <summary>
        /// A null or empty condition gives Approved, and any text at all gives
        /// ErrorCanceledClientSystemDecline.
        /// </summary>
        private AuthorizationStatus GetAuthStatus(string authStatus)
        {
            return string.IsNullOrEmpty(authStatus) ? AuthorizationStatus.Approved : AuthorizationStatus.ErrorCanceledClientSystemDecline;
        }

        /// <summary>
        /// Builds a minimal response with status CancelButContinue and empty amounts. Card data is
        /// read with null-conditionals, so missing card data leaves MaskedCardNumber null instead
        /// of throwing.
        /// </summary>
        private TransactionResponse ProcessCanceledTransactionResponse(PaymentResponse paymentResponse, TransactionType type)
        {
            PaymentResult paymentResult = paymentResponse.PaymentResult;
            SaleData saleData = paymentResponse.SaleData;
            POIData poiData = paymentResponse.POIData;
            Response response = paymentResponse.Response;
            return new TransactionResponse
            {
                AmountBreakdown = new AmountBreakdown(),
                TransactionId = saleData.SaleTransactionID.TransactionID,
                EFTTransactionId = poiData.POITransactionID.TransactionID,
                TransactionType = string.IsNullOrEmpty(paymentResult.PaymentType) ? type : GetTransactionType(paymentResult.PaymentType),
                AuthorizationStatus = AuthorizationStatus.CancelButContinue,
                ResultCode = GetResultCode(response.Result),
                MaskedCardNumber = paymentResult.PaymentInstrumentData?.CardData?.MaskedPAN
            };
        }

        /// <summary>
        /// Keeps only the terminal transaction ID, the given type and the result code; amounts stay
        /// at their defaults and no receipts are built.
        /// </summary>
        private TransactionResponse ProcessVoidResponse(ReversalResponse reversalResponse, TransactionType type)
        {
            POIData poiData = reversalResponse.POIData;
            Response response = reversalResponse.Response;

            return new TransactionResponse()
            {
                AmountBreakdown = new AmountBreakdown(),
                EFTTransactionId = poiData.POITransactionID.TransactionID,
                TransactionType = type,
                ResultCode = GetResultCode(response.Result)
            };
        }

        /// <summary>
        /// Compares case-insensitively: "refund" gives Refund, "Purchase" or "normal" gives
        /// Purchase, and any other value, for example "PreAuth", gives Authorization. Callers check
        /// for null or empty before calling.
        /// </summary>
        private TransactionType GetTransactionType(string type)
        {
            if (type.ToUpper().Equals("REFUND"))
            {
                return TransactionType.Refund;
            }
            if (type.ToUpper().Equals("PURCHASE") || type.ToUpper().Equals("NORMAL"))
            {
                return TransactionType.Purchase;
            }
            return TransactionType.Authorization;
        }

        /// <summary>
        /// Only "SUCCESS", in any case, maps to Success. "FAILURE" and every other value map to
        /// Failure, and a null result throws.
        /// </summary>
        private ResultCode GetResultCode(string code)
        {
            if (code.ToUpper().Equals("SUCCESS")) return ResultCode.Success;
            if (code.ToUpper().Equals("FAILURE")) return ResultCode.Failure;
            return ResultCode.Failure;
        }

        /// <summary>
        /// Only the first method counts, so ["SignatureCapture", "OfflinePIN"] gives Signature.
        /// Null or empty arrays and unknown first values give NotSet.
        /// </summary>
        private EFTVerificationMethod GetVerificationMethod(string[] methodArray)
        {
            if (methodArray == null || methodArray.Length == 0) return EFTVerificationMethod.NotSet;

            string method = methodArray[0];

            if (method.ToUpper().Equals("OFFLINEPIN"))
                return EFTVerificationMethod.Pin;
            if (method.ToUpper().Equals("SIGNATURECAPTURE"))
                return EFTVerificationMethod.Signature;
            return EFTVerificationMethod.NotSet;
        }

        private Receipt CreateCustomerReceipt(PaymentReceipt[] adyenReceipt)
        {
            Logger.Log(LoggingLevel.Info, "CustomerReceipt:\n");

            return CreateDefaultReceipt(adyenReceipt[1], new Receipt(Receipt.ReceiptType.Customer));
        }

        private Receipt CreateMerchantReceipt(PaymentReceipt[] adyenReceipt)
        {
            Logger.Log(LoggingLevel.Info, "MerchantReceipt:\n");
            return CreateDefaultReceipt(adyenReceipt[0], new Receipt(Receipt.ReceiptType.Merchant));
        }

        /// <summary>
        /// Each OutputText holds form-encoded pairs split on '=' and '&amp;'. For example,
        /// "name=Amount&amp;value=EUR+10.00" becomes the tokens name, Amount, value, EUR+10.00, so
        /// the decoded label "Amount" is paired with the decoded "EUR 10.00". The returned receipt
        /// replaces the current one, and msg collects the laid-out text for logging.
        /// </summary>
        private Receipt CreateDefaultReceipt(PaymentReceipt adyenReceipt, Receipt receipt)
        {
            string msg = string.Empty;
            string name = string.Empty;

            try
            {
                foreach (OutputText outputText in adyenReceipt.OutputContent.OutputText)
                {
                    string[] outputTextArray = outputText.Text.Split(new[] { '=', '&' });
                    for (int i = 0; i < outputTextArray.Length; i++)
                    {
                        if (outputTextArray[i] == "name")
                        {
                            // The index is advanced past the consumed token. The label persists
                            // across OutputText entries, so a value with no name before it reuses
                            // the last label. A trailing "name" or "value" with no token after it
                            // throws.
                            name = HttpUtility.UrlDecode(outputTextArray[++i]);
                            continue;
                        }

                        if (outputTextArray[i] == "value")
                        {
                            receipt = ReceiptService.AlignLineAndCreateLine(name, HttpUtility.UrlDecode(outputTextArray[++i]), this.receiptWidth, receipt, ref msg);
                        }
                    }
                }
                Logger.Log(LoggingLevel.Info, msg);
            }
            catch (Exception e)
            {
                // Any parsing failure, including a missing OutputContent or an index past the end,
                // is reported as a ResponseError with the cause attached.
                throw new EFTException(EFTException.EFTErrorCode.ResponseError, "Could not parse receipt", e);
            }

            return receipt;
        }

        #endregion
    }


}
