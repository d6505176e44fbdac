/*
 * Adapts the engine's payment interfaces to a payment terminal reached through an EAManagement
 * instance. Each purchase, pre-authorisation, refund, void, status lookup and cancel call becomes
 * a SaleToPOIRequest. Most transaction methods follow the same path: validate the request and the
 * settings, read the connection type, ping the terminal, build the request with the terminal code
 * and terminal id settings, send it through the dal, then convert the reply with
 * ResponseConstructor and fill gaps from the original request. The request and response builders
 * are created once in the constructor and shared by every call. Engine exceptions pass through
 * unchanged, any other exception is logged and wrapped as an EFTException with the RequestError
 * code, and a request timeout during a purchase or pre-authorisation first sends a cancel to the
 * terminal.
 */
using System;
using System.Threading.Tasks;
using Adyen.EcommLibrary.Model.Nexo.Message;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;
using MelveDex.Engine.Plugin.AdyenCom.COM;

namespace MelveDex.Engine.Plugin.AdyenCom
{
    /// <summary>
    /// This class should implement the EFT interface.
    /// It should translate all methods to the serial/terminal device and return response.
    /// All methods are async and should be awaited when called.
    /// </summary>
    public class EFT : IEFT, IPED, IPreAuth
    {
        /// <summary>
        /// Builds every outgoing SaleToPOIRequest; it is created only in the constructor and reused
        /// by all calls.
        /// </summary>
        private RequestConstructor requestConstructor;
        /// <summary>
        /// Turns terminal replies into TransactionResponse objects and receives the configured
        /// receipt width once, when constructed.
        /// </summary>
        private ResponseConstructor responseConstructor;

        /// <summary>
        /// Instance of EAManagement
        /// Holding the ExternalAccessory object and other terminal needed information
        /// </summary>
        private EAManagement eaManagement { get; set; }

        /// <summary>
        /// Raised by PublishProgressUpdate with a short status string at each stage of a call;
        /// handlers run synchronously before the calling method continues.
        /// </summary>
        public event EFTProgressUpdate ProgressUpdate;

        /// <summary>
        /// Constructor
        /// </summary>        
        public EFT(IEAManagement eaManagement)
        {
            // Only the concrete EAManagement type is accepted, because the class reads
            // settingsService and dal through that type. A null argument also fails this test and
            // ends in the same UnknownEAManagementType exception rather than a null reference
            // error.
            if (eaManagement is EAManagement)
            {
                this.eaManagement = eaManagement as EAManagement;
                requestConstructor = new RequestConstructor();
                // The receipt line width is read once, when the object is built. Changing the
                // setting later does not affect an existing instance.
                responseConstructor = new ResponseConstructor(this.eaManagement.settingsService.GetValueInt(SettingType.EXTERNAL_TERMINAL_RECEIPT_WIDTH));
            }
            else
            {
                throw new EAException(EAException.EAErrorCode.UnknownEAManagementType, "Unknown EAManagement type");
            }
        }

        /// <summary>
        /// Start a purchase transaction
        /// </summary>
        /// <param name="purchaseRequest"></param>
        /// <returns>The correct transaction state and identifier is set in the response.</returns>
        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            // Request fields and settings are checked before the connection type is read and the
            // terminal pinged, so invalid input fails before any ping is sent.
            Logger.Log(LoggingLevel.Information, "PurchaseAsync()");
            try
            {
                PublishProgressUpdate("Validating data");
                await ValidateRequestDataAsync(purchaseRequest);

                // The connection type is read once and the same value goes to both the ping and
                // the transaction send.
                ConnectionType connectionType = eaManagement.settingsService.GetValueConnectionType(SettingType.EXTERNAL_TERMINAL_CONNECTION_TYPE);
                await eaManagement.PingService(connectionType);

                PublishProgressUpdate("Sending purchase request");
                Logger.Log(LoggingLevel.Debug, purchaseRequest.ToString());
                // Terminal code and terminal id are read from settings on every call, unlike the
                // receipt width, so a changed setting applies to the next request.
                SaleToPOIRequest request = requestConstructor.ConstructPaymentRequest(purchaseRequest, eaManagement.settingsService.GetValueString(SettingType.PAYMENT_TERMINAL_CODE), eaManagement.settingsService.GetValueString(SettingType.PAYMENT_TERMINAL_ID_ADYENCOM));

                //Send request and recieve response
                var result = await eaManagement.dal.ProcessTransactionAsync(request, connectionType);
                PublishProgressUpdate("Received purchase response");

                // The reply is parsed as a Purchase, then ValidateResponseData copies total and
                // currency from the request wherever the terminal left them unset.
                TransactionResponse response = responseConstructor.ConstructTransactionResponse(result, TransactionType.Purchase);
                response = this.ValidateResponseData(response, purchaseRequest);
                Logger.Log(LoggingLevel.Debug, response.ToString());
                return response;
            }
            catch (Exception ex)
            {
                // Exceptions already of an EngineException type are rethrown with their original
                // stack; anything else is logged and wrapped so callers get an EFTException with
                // RequestError and the original as inner exception.
                if (ex is EngineException)
                {
                    // A timeout from the terminal layer triggers a cancel request before the
                    // timeout is rethrown. If CancelAsync itself throws, that exception leaves
                    // this method in place of the timeout.
                    if (ex is EAException && ((EAException)ex).ErrorCode == EAException.EAErrorCode.RequestTimeout)
                    {
                        await CancelAsync();
                    }
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.RequestError, "Unknown exception", ex);
            }
        }

        /// <summary>
        /// Pre-authorises an amount using the same input rules as a purchase: amount breakdown,
        /// TransactionId and settings.
        /// </summary>
        public async Task<TransactionResponse> PreAuthAsync(PurchaseRequest preAuthRequest)
        {
            Logger.Log(LoggingLevel.Information, "PreAuth()");
            try
            {
                PublishProgressUpdate("Initialize PreAuth request");
                Logger.Log(LoggingLevel.Debug, preAuthRequest.ToString());

                // Uses the PurchaseRequest overload, so a pre-auth must have a valid amount, a
                // currency other than XXX and a non-empty TransactionId.
                await ValidateRequestDataAsync(preAuthRequest);
                // No ping is sent before the request here, unlike PurchaseAsync; the first contact
                // with the terminal is the send itself.
                ConnectionType connectionType = eaManagement.settingsService.GetValueConnectionType(SettingType.EXTERNAL_TERMINAL_CONNECTION_TYPE);
                SaleToPOIRequest preAuthMessageRequest = requestConstructor.ConstructPreAuthRequest(preAuthRequest,
                    eaManagement.settingsService.GetValueString(SettingType.PAYMENT_TERMINAL_CODE),
                    eaManagement.settingsService.GetValueString(SettingType.PAYMENT_TERMINAL_ID_ADYENCOM),
                    string.Empty);
                
                var result = await eaManagement.dal.ProcessTransactionAsync(preAuthMessageRequest, connectionType);
                PublishProgressUpdate("Received PreAuth response");

                // The reply is parsed with TransactionType.Purchase, the same type PurchaseAsync
                // uses.
                TransactionResponse preAuthResponse = responseConstructor.ConstructTransactionResponse(result, TransactionType.Purchase);
                preAuthResponse = ValidateResponseData(preAuthResponse, preAuthRequest);
                Logger.Log(LoggingLevel.Debug, preAuthResponse.ToString());

                return preAuthResponse;
            }
            catch (Exception ex)
            {
                if (ex is EngineException)
                {
                    // Same timeout handling as PurchaseAsync: a cancel goes out first, then the
                    // original exception is rethrown unless the cancel itself fails.
                    if (ex is EAException && ((EAException)ex).ErrorCode == EAException.EAErrorCode.RequestTimeout)
                    {
                        await CancelAsync();
                    }
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.RequestError, "Unknown exception", ex);
            }
        }

        /// <summary>
        /// Refunds an amount; validation checks only the amount breakdown and settings, so no
        /// TransactionId is required.
        /// </summary>
        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            Logger.Log(LoggingLevel.Information, "RefundAsync()");
            try
            {
                //Validating input data
                await ValidateRequestDataAsync(refundRequest);

                ConnectionType connectionType = eaManagement.settingsService.GetValueConnectionType(SettingType.EXTERNAL_TERMINAL_CONNECTION_TYPE);
                await eaManagement.PingService(connectionType);

                //Sending refund request
                PublishProgressUpdate("Sending refund request");
                Logger.Log(LoggingLevel.Debug, refundRequest.ToString());
                SaleToPOIRequest request = requestConstructor.ConstructRefundRequest(refundRequest, eaManagement.settingsService.GetValueString(SettingType.PAYMENT_TERMINAL_CODE), eaManagement.settingsService.GetValueString(SettingType.PAYMENT_TERMINAL_ID_ADYENCOM));
                //Send request and recieve response
                var result = await eaManagement.dal.ProcessTransactionAsync(request, connectionType);
                PublishProgressUpdate("Received refund response");

                // Parsed as a Refund; a missing total or currency in the reply is taken from
                // refundRequest.
                TransactionResponse response = responseConstructor.ConstructTransactionResponse(result, TransactionType.Refund);
                response = ValidateResponseData(response, refundRequest);
                Logger.Log(LoggingLevel.Debug, response.ToString());
                return response;
            }
            catch (Exception ex)
            {
                // Unlike purchase and pre-auth, a timeout here is rethrown without sending a
                // cancel to the terminal.
                if (ex is EngineException)
                {
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.RequestError, "Unknown exception", ex);
            }
        }

        /// <summary>
        /// Voids an earlier transaction identified by EFTTransactionId; no amount is validated on
        /// input.
        /// </summary>
        public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            Logger.Log(LoggingLevel.Information, "VoidAsync()");
            try
            {
                //Validating input data
                await ValidateRequestDataAsync(voidRequest);

                ConnectionType connectionType = eaManagement.settingsService.GetValueConnectionType(SettingType.EXTERNAL_TERMINAL_CONNECTION_TYPE);
                await eaManagement.PingService(connectionType);

                //Sending void request
                PublishProgressUpdate("Sending void request");
                Logger.Log(LoggingLevel.Debug, voidRequest.ToString());
                SaleToPOIRequest request = requestConstructor.ConstructVoidRequest(voidRequest, eaManagement.settingsService.GetValueString(SettingType.PAYMENT_TERMINAL_CODE), eaManagement.settingsService.GetValueString(SettingType.PAYMENT_TERMINAL_ID_ADYENCOM));
                //Send request and recieve response
                var result = await eaManagement.dal.ProcessTransactionAsync(request, connectionType);
                PublishProgressUpdate("Received void response");

                //Constructing response
                TransactionResponse response = responseConstructor.ConstructTransactionResponse(result, TransactionType.Void);
                // Any amount fields the terminal left empty are filled from
                // voidRequest.AmountBreakdown, which the void validation does not check.
                response = ValidateResponseData(response, voidRequest);
                Logger.Log(LoggingLevel.Debug, response.ToString());
                return response;
            }
            catch (Exception ex)
            {
                if (ex is EngineException)
                {
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.RequestError, "Unknown exception", ex);
            }
        }


        /// <summary>
        /// Get the last transaction from the terminal.
        /// </summary>
        /// <param name="EFTTransactionId">Adyen only supports get last transaction. If another id than blank or last is given, an exception is thrown</param>
        /// <returns></returns>
        public async Task<TransactionResponse> GetTransactionAsync(string EFTTransactionId = "")
        {
            // Only the last transaction can be fetched, because the request is built without any
            // id; the argument is compared only after the reply arrives.
            Logger.Log(LoggingLevel.Information, "GetTransactionAsync()");
            try
            {
                // There are no request fields to check, so only the settings are validated before
                // the terminal is pinged.
                await eaManagement.ValidateSettingsAsync();
                ConnectionType connectionType = eaManagement.settingsService.GetValueConnectionType(SettingType.EXTERNAL_TERMINAL_CONNECTION_TYPE);
                await eaManagement.PingService(connectionType);

                PublishProgressUpdate("Sending get transaction request");
                Logger.Log(LoggingLevel.Debug, "EFTTransactionId=" + EFTTransactionId);
                //Constructing request
                SaleToPOIRequest request = requestConstructor.ConstructGetTransactionRequest(eaManagement.settingsService.GetValueString(SettingType.PAYMENT_TERMINAL_CODE), eaManagement.settingsService.GetValueString(SettingType.PAYMENT_TERMINAL_ID_ADYENCOM));
                //Send request and recieve response
                var result = await eaManagement.dal.ProcessTransactionAsync(request, connectionType);
                PublishProgressUpdate("Received get transaction response");

                // Parsed with ConstructStatusResponse rather than ConstructTransactionResponse,
                // and no amounts are filled in because there is no request to copy them from.
                TransactionResponse response = responseConstructor.ConstructStatusResponse(result);
                Logger.Log(LoggingLevel.Debug, response.ToString());
                // Only a null or empty id skips this check; any other value, including the word
                // last, must equal the id the terminal returned. Example: passing A1 when the
                // terminal's last transaction is B2 logs a warning and throws InvalidRequestData,
                // while passing B2 or an empty string returns the response.
                if (!string.IsNullOrEmpty(EFTTransactionId) && response.EFTTransactionId != EFTTransactionId)
                {
                    Logger.Log(LoggingLevel.Warning, "Adyen only supports getting last transaction. Last EFTTransactionId: " + response.EFTTransactionId + ". EFTTransactionId sent in: " + EFTTransactionId);
                    throw new EFTException(EFTException.EFTErrorCode.InvalidRequestData, "Adyen only supports getting last transaction. Last EFTTransactionId: " + response.EFTTransactionId + ". EFTTransactionId sent in: " + EFTTransactionId);
                }
                return response;
            }
            catch (Exception ex)
            {
                if (ex is EngineException)
                {
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.RequestError, "Unknown exception", ex);
            }
        }

        /// <summary>
        /// Get the last transaction from the terminal.
        /// </summary>
        /// <returns>Raw data of the last transaction</returns>
        public async Task<string> GetLastRawTransactionDataAsync()
        {
            // Sends the same last-transaction request as GetTransactionAsync but returns the
            // terminal's reply string without parsing it or checking any id.
            Logger.Log(LoggingLevel.Information, "GetLastRawTransactionDataAsync()");
            try
            {
                await eaManagement.ValidateSettingsAsync();
                ConnectionType connectionType = eaManagement.settingsService.GetValueConnectionType(SettingType.EXTERNAL_TERMINAL_CONNECTION_TYPE);
                await eaManagement.PingService(connectionType);

                // The raw send below takes no connection type argument, while the ping above it
                // does.
                PublishProgressUpdate("Sending get raw last transaction request");

                //Constructing request
                SaleToPOIRequest request = requestConstructor.ConstructGetTransactionRequest(eaManagement.settingsService.GetValueString(SettingType.PAYMENT_TERMINAL_CODE), eaManagement.settingsService.GetValueString(SettingType.PAYMENT_TERMINAL_ID_ADYENCOM));
                //Send request and recieve response
                var result = await eaManagement.dal.ProcessTransactionRawAsync(request);
                PublishProgressUpdate("Received get raw last transaction response");

                return result;
            }
            catch (Exception ex)
            {
                if (ex is EngineException)
                {
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.RequestError, "Unknown exception", ex);
            }
        }

        /// <summary>
        /// Cancel current transaction on the EFT terminal.
        /// </summary>
        /// <returns></returns>
        public async Task CancelAsync()
        {
            // Sends a cancel without validating settings or pinging, which is how PurchaseAsync
            // and PreAuthAsync call it from their timeout handling. The terminal's reply is
            // discarded, so only a thrown exception signals failure.
            Logger.Log(LoggingLevel.Information, "CancelAsync()");
            try
            {
                PublishProgressUpdate("Sending cancel request");

                //Constructing request
                SaleToPOIRequest request = requestConstructor.ConstructCancelRequest(eaManagement.settingsService.GetValueString(SettingType.PAYMENT_TERMINAL_CODE), eaManagement.settingsService.GetValueString(SettingType.PAYMENT_TERMINAL_ID_ADYENCOM));

                //Send request and recieve response
                await eaManagement.dal.ProcessTransactionRawAsync(request);
                PublishProgressUpdate("Received cancel response");
            }
            catch (Exception ex)
            {
                if (ex is EngineException)
                {
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.RequestError, "Unknown exception", ex);
            }
        }

        /// <summary>
        /// The body awaits an empty task and sends nothing to the terminal, so the call completes
        /// without contacting it.
        /// </summary>
        [Obsolete("Method will be depricated in version 2.0, use functions in IReport")]
        public async Task SendBatch()
        {
            Logger.Log(LoggingLevel.Information, "SendBatch()");
            try
            {
                await Task.Run(() => { });
            }
            catch (Exception ex)
            {
                if (ex is EngineException)
                {
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.RequestError, "Unknown exception", ex);
            }
        }

        /// <summary>
        /// After publishing progress, returns a new SessionResponse built locally; no session
        /// request is sent to the terminal.
        /// </summary>
        public async Task<SessionResponse> StartSessionAsync(string clientReferenceId)
        {
            Logger.Log(LoggingLevel.Information, "StartSessionAsync()");
            try
            {
                PublishProgressUpdate("Sending start session");
                return await Task.Run(() =>
                {
                    return new SessionResponse();
                });
            }
            catch (Exception ex)
            {
                if (ex is EngineException)
                {
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.RequestError, "Unknown exception", ex);
            }
        }

        /// <summary>
        /// Like StartSessionAsync, builds a new SessionResponse locally without any terminal
        /// traffic.
        /// </summary>
        public async Task<SessionResponse> FinishSessionAsync()
        {
            Logger.Log(LoggingLevel.Information, "FinishSessionAsync()");
            try
            {
                PublishProgressUpdate("Send end session request");
                return await Task.Run(() =>
                {
                    return new SessionResponse();
                });
            }
            catch (Exception ex)
            {
                if (ex is EngineException)
                {
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.RequestError, "Unknown exception", ex);
            }
        }

        /// <summary>
        /// With no subscribers the null-conditional call does nothing. A handler that throws inside
        /// a transaction method's try block is treated like any other failure there, and is wrapped
        /// as RequestError unless it is an engine exception.
        /// </summary>
        public void PublishProgressUpdate(string message)
        {
            ProgressUpdate?.Invoke(message);
        }

        /// <summary>
        /// Fills gaps in the reply from the request in three steps. Example: a reply with
        /// TotalAmount 0 and currency XXX for a request of 1500 comes back with 1500 and the
        /// request's currency. When the reply has no AmountBreakdown, the request's breakdown is
        /// assigned to it, so the two checks below then read the request's own values.
        /// </summary>
        private TransactionResponse ValidateResponseData(TransactionResponse response, BaseRequest request)
        {
            if (response.AmountBreakdown == null)
            {
                response.AmountBreakdown = request.AmountBreakdown;
            }
            // Zero counts as missing, matching ValidateAmountBreakdown, which rejects a zero total
            // on purchase, pre-auth and refund input.
            if (response.AmountBreakdown.TotalAmount == 0)
            {
                response.AmountBreakdown.TotalAmount = request.AmountBreakdown.TotalAmount;
            }
            // Both 0 and XXX count as an unset currency. XXX is the same value
            // ValidateCurrencyCode rejects on input.
            if (response.AmountBreakdown.CurrencyCode == 0 || response.AmountBreakdown.CurrencyCode == CurrencyCode.XXX)
            {
                response.AmountBreakdown.CurrencyCode = request.AmountBreakdown.CurrencyCode;
            }
            return response;
        }

        /// <summary>
        /// Field checks run before the async settings validation, so bad input fails without
        /// awaiting ValidateSettingsAsync. PurchaseAsync and PreAuthAsync both use this overload.
        /// </summary>
        private async Task ValidateRequestDataAsync(PurchaseRequest purchaseRequest)
        {
            ValidateAmountBreakdown(purchaseRequest.AmountBreakdown);
            ValidateTransactionId(purchaseRequest.TransactionId);
            await eaManagement.ValidateSettingsAsync();
        }

        /// <summary>
        /// A void needs only a non-empty EFTTransactionId; its amounts are not checked.
        /// </summary>
        private async Task ValidateRequestDataAsync(VoidRequest voidRequest)
        {
            ValidateEFTTransactionId(voidRequest.EFTTransactionId);
            await eaManagement.ValidateSettingsAsync();
        }

        /// <summary>
        /// A refund checks the amount breakdown only; neither TransactionId nor EFTTransactionId is
        /// required.
        /// </summary>
        private async Task ValidateRequestDataAsync(RefundRequest refundRequest)
        {
            ValidateAmountBreakdown(refundRequest.AmountBreakdown);
            await eaManagement.ValidateSettingsAsync();
        }

        /// <summary>
        /// The amount breakdown validation. If one of the values are bad, an EFTException is thrown
        /// </summary>
        /// <param name="amountBreakdown"></param>
        private void ValidateAmountBreakdown(AmountBreakdown amountBreakdown)
        {
            // Checks run in this order and the first failure wins, each logging an error before it
            // throws: null, zero total, negative total, positive surcharge, positive tip, then
            // currency. Example: TotalAmount 1000 with TipAmount 100 passes the total checks and
            // is rejected with InvalidRequestData at the tip check.
            if (amountBreakdown == null)
            {
                Logger.Log(LoggingLevel.Error, "AmountBreakdown needs to have a value");
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingRequestData, ParamName.AmountBreakdown, "AmountBreakdown needs to have a value");
            }
            if (amountBreakdown.TotalAmount == 0)
            {
                Logger.Log(LoggingLevel.Error, "TotalAmount cannot be zero");
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingRequestData, ParamName.TotalAmount, "TotalAmount cannot be zero");
            }
            // A zero total and a negative total both use MissingRequestData, while surcharge and
            // tip use InvalidRequestData.
            if (amountBreakdown.TotalAmount < 0)
            {
                Logger.Log(LoggingLevel.Error, "TotalAmount cannot be lower than zero");
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingRequestData, ParamName.TotalAmount, "TotalAmount cannot be lower than zero");
            }
            // Only positive values are rejected; a zero or negative surcharge passes.
            if (amountBreakdown.SurchargeAmount > 0)
            {
                Logger.Log(LoggingLevel.Error, "Surcharge sent in, thowing exception");
                throw new EFTArgumentException(EFTException.EFTErrorCode.InvalidRequestData, ParamName.SurchargeAmount, "Adyen does not support surcharge");
            }
            // Same rule as the surcharge: only a tip above zero is refused.
            if (amountBreakdown.TipAmount > 0)
            {
                Logger.Log(LoggingLevel.Error, "Tip amount cannot be included in total amount, ask for gratuity");
                throw new EFTArgumentException(EFTException.EFTErrorCode.InvalidRequestData, ParamName.TipAmount, "Tip amount cannot be included in total amount, ask for gratuity");
            }
            ValidateCurrencyCode(amountBreakdown.CurrencyCode);
        }

        /// <summary>
        /// Currency Code validation, if code is not supported thowing EFTException
        /// </summary>
        /// <param name="currencyCode"></param>
        private void ValidateCurrencyCode(CurrencyCode currencyCode)
        {
            // XXX is the only value rejected here; any other code, including zero, passes.
            if (currencyCode == CurrencyCode.XXX)
            {
                Logger.Log(LoggingLevel.Error, "Currency code is missing");
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingRequestData, ParamName.CurrencyCode, "Currency code is missing");
            }
        }

        /// <summary>
        /// Validate TransactionId, if TransactionId is empty thowing EFTException
        /// </summary>
        /// <param name="transactionId"></param>
        private void ValidateTransactionId(string transactionId)
        {
            // Null and empty strings are rejected; a string of only spaces has a length above zero
            // and passes.
            if (transactionId == null || transactionId.Length == 0)
            {
                Logger.Log(LoggingLevel.Error, "TransactionId missing for the request");
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingRequestData, ParamName.TransactionId, "TransactionId missing for the request");
            }
        }

        /// <summary>
        /// Validate EFTTransactionId, if EFTTransactionId is empty thowing EFTException
        /// </summary>
        /// <param name="eftTransactionId"></param>
        private void ValidateEFTTransactionId(string eftTransactionId)
        {
            // Same rule as ValidateTransactionId: null or empty fails, and whitespace passes.
            if (eftTransactionId == null || eftTransactionId.Length == 0)
            {
                Logger.Log(LoggingLevel.Error, "EFTTransactionId missing for the request");
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingRequestData, ParamName.EftTransactionId, "EFTTransactionId missing for the request");
            }
        }
    }
}
