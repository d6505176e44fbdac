/*
 * Builds and holds one Adyen client for talking to a payment terminal, either through the cloud
 * Terminal API or directly to a terminal on the local network, and sends Nexo SaleToPOI requests
 * through it. InitializeConnection must run first: it checks the credentials for the chosen
 * connection type, builds the client and its config, and sets the flag that DiagnosticsAsync
 * checks. Requests run the blocking library calls on the thread pool and turn failures into
 * EAException codes. DiagnosticsAsync reuses ProcessTransactionAsync and changes the shared
 * client's timeout for the length of one request. CloseConnection drops the client so that the
 * next InitializeConnection builds a new one.
 */
using Adyen.EcommLibrary;
using Adyen.EcommLibrary.Model.Enum;
using Adyen.EcommLibrary.Model.Nexo;
using Adyen.EcommLibrary.Model.Nexo.Message;
using Adyen.EcommLibrary.Security;
using Adyen.EcommLibrary.Service;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;
using System;
using System.Threading.Tasks;

namespace MelveDex.Engine.Plugin.AdyenCom.COM
{
    class DAL
    {
        /// <summary>
        /// Built once by InitializeConnection and shared by every request, including the timeout
        /// change in DiagnosticsAsync; it is null before the first initialisation and after
        /// CloseConnection.
        /// </summary>
        Client client;
        bool ConnectionConfigSuccess { get; set; }
        /// <summary>
        /// Set only on the local path, so after a cloud-only initialisation it stays null. The
        /// local request methods pass it along with every message.
        /// </summary>
        EncryptionCredentialDetails encryptionCredentialDetails;
        /// <summary>
        /// Written by InitializeConnection and again by every ProcessTransactionAsync call.
        /// ProcessTransactionRawAsync takes no type argument and reads whatever value was stored
        /// last.
        /// </summary>
        ConnectionType connectionType;

        public DAL()
        {
            Logger.Log(LoggingLevel.Verbose, "Create communication DAL");
        }

        /// <summary>
        /// Returns null until a local connection has been initialised.
        /// </summary>
        public EncryptionCredentialDetails EncryptionDetails
        {
            get { return encryptionCredentialDetails; }
        }


        /// <summary>
        /// Checks only the values the chosen type needs and throws PAYMENTTERMINAL_CONFIG_ERROR on
        /// the first one that is empty, before any client is built.
        /// </summary>
        public void InitializeConnection(string environment, string apiKey, string merchantId, ConnectionType connectionType, string ipAddress, string keyIdentifier, string password)
        {
            this.connectionType = connectionType;
            // When a client already exists, only the connection type is updated and the new
            // credentials are ignored. CloseConnection must run first to rebuild the client.
            if (client == null)
            {
                var config = new Config();

                if (connectionType == ConnectionType.CLOUD)
                {
                    if (string.IsNullOrEmpty(apiKey))
                    {
                        Logger.Log(LoggingLevel.Error, "API key is missing, cannot establish connection");
                        throw new EAException(EAException.EAErrorCode.PAYMENTTERMINAL_CONFIG_ERROR, "API key is missing, cannot establish connection");
                    }
                    if (string.IsNullOrEmpty(environment))
                    {
                        Logger.Log(LoggingLevel.Error, "Environment value is missing, cannot establish connection");
                        throw new EAException(EAException.EAErrorCode.PAYMENTTERMINAL_CONFIG_ERROR, "Environment value is missing, cannot establish connection");
                    }
                    if (string.IsNullOrEmpty(merchantId))
                    {
                        Logger.Log(LoggingLevel.Error, "Merchant ID is missing, cannot establish connection");
                        throw new EAException(EAException.EAErrorCode.PAYMENTTERMINAL_CONFIG_ERROR, "Merchant ID is missing, cannot establish connection");
                    }
                    // The environment is lower-cased and spliced into the host names, so "TEST"
                    // gives the test hosts. These endpoints are used only on the cloud path.
                    config.Endpoint = "https://pal-" + environment.ToLower() + ".adyen.com/";
                    config.CloudApiEndPoint = "https://terminal-api-" + environment.ToLower() + ".adyen.com/sync";
                    config.HppEndpoint = "https://" + environment.ToLower() + ".adyen.com/hpp";
                    config.MerchantAccount = merchantId;
                    config.XApiKey = apiKey;


                }
                else if (connectionType == ConnectionType.LOCAL)
                {
                    if (string.IsNullOrEmpty(keyIdentifier))
                    {
                        Logger.Log(LoggingLevel.Error, "Identifier is missing, cannot establish connection");
                        throw new EAException(EAException.EAErrorCode.PAYMENTTERMINAL_CONFIG_ERROR, "Identifier is missing, cannot establish connection");
                    }

                    if (string.IsNullOrEmpty(password))
                    {
                        Logger.Log(LoggingLevel.Error, "Password is missing, cannot establish connection");
                        throw new EAException(EAException.EAErrorCode.PAYMENTTERMINAL_CONFIG_ERROR, "Password is missing, cannot establish connection");
                    }

                    if (string.IsNullOrEmpty(ipAddress))
                    {
                        Logger.Log(LoggingLevel.Error, "IP Address is missing, cannot establish connection");
                        throw new EAException(EAException.EAErrorCode.PAYMENTTERMINAL_CONFIG_ERROR, "IP Address is missing, cannot establish connection");
                    }

                    encryptionCredentialDetails = new EncryptionCredentialDetails();
                    encryptionCredentialDetails.AdyenCryptoVersion = 1;
                    encryptionCredentialDetails.KeyIdentifier = keyIdentifier;
                    encryptionCredentialDetails.Password = password;
                    encryptionCredentialDetails.KeyVersion = 1;

                    // The local endpoint is always built from the IP address on port 8443, with no
                    // environment in the host name.
                    config.Endpoint = "https://" + ipAddress + ":8443/nexo/";
                    config.MerchantAccount = merchantId;
                }
                else
                {
                    throw new EAException(EAException.EAErrorCode.EXTERNALTERMINAL_UNKNOWN_TYPE, "Unknown Connection type: " + connectionType.ToString());
                }

                // This is an exact, case-sensitive match, so only "LIVE" selects the live
                // environment. Every other string, "live" included, selects TEST.
                if (environment.Equals("LIVE"))
                {
                    client = new Client(apiKey, Adyen.EcommLibrary.Model.Enum.Environment.LIVE);
                }
                else
                {
                    client = new Client(apiKey, Adyen.EcommLibrary.Model.Enum.Environment.TEST);
                }

                client.Config = config;

                // Library log messages are passed on to the plugin logger at Information level.
                client.LogCallback += new Client.CallbackLogHandler(OnLogReceived);
                // Certificate validation is skipped only for the local connection. Cloud
                // connections keep the library's normal validation.
                client.Config.SkipCertValidation = connectionType == ConnectionType.LOCAL;
                // Set only after the client is fully built, so a validation throw above leaves
                // DiagnosticsAsync refusing to run.
                ConnectionConfigSuccess = true;
            }
        }

        /// <summary>
        /// A non-CLOUD type always takes the local path. An exception thrown inside Task.Run comes
        /// out at the await, so the catch below sees it.
        /// </summary>
        public async Task<SaleToPOIResponse> ProcessTransactionAsync(SaleToPOIRequest requestData, ConnectionType connectionType)
        {
            try
            {
                return await Task.Run(() =>
                {
                    // This overwrites the stored type, which changes the path a later
                    // ProcessTransactionRawAsync call takes.
                    this.connectionType = connectionType;
                    if (connectionType == ConnectionType.CLOUD)
                    {
                        PosPaymentCloudApi posPaymentCloudApi = new PosPaymentCloudApi(client);
                        return posPaymentCloudApi.TerminalApiCloudSync(requestData);

                    }
                    else
                    {
                        PosPaymentLocalApi posPaymentLocalApi = new PosPaymentLocalApi(client);
                        return posPaymentLocalApi.TerminalApiLocal(requestData, encryptionCredentialDetails);
                    }
                });
            }
            catch (Exception ex)
            {
                // A WebException whose message reports a timeout becomes RequestTimeout so callers
                // can tell it apart. Every other failure becomes PAYMENTTERMINAL_PROCESS_ERROR,
                // and both keep the original exception as the inner one.
                if (ex is System.Net.WebException &&
                    ex.Message.Contains("The operation has timed out."))
                    throw new EAException(EAException.EAErrorCode.RequestTimeout, string.Format("DAL exception {0}", ex), ex);

                throw new EAException(EAException.EAErrorCode.PAYMENTTERMINAL_PROCESS_ERROR, string.Format("DAL exception {0}", ex), ex);

            }
        }

        /// <summary>
        /// Does the same as ProcessTransactionAsync but returns the raw response text and has no
        /// separate timeout mapping.
        /// </summary>
        public async Task<string> ProcessTransactionRawAsync(SaleToPOIRequest requestData)
        {
            try
            {
                return await Task.Run(() =>
                {
                    if (connectionType == ConnectionType.CLOUD)
                    {
                        PosPaymentCloudApi posPaymentCloudApi = new PosPaymentCloudApi(client);
                        return posPaymentCloudApi.TerminalApiCloudSyncRaw(requestData);

                    }
                    else
                    {
                        PosPaymentLocalApi posPaymentLocalApi = new PosPaymentLocalApi(client);
                        return posPaymentLocalApi.TerminalApiLocalRaw(requestData, encryptionCredentialDetails);
                    }
                });
            }
            catch (Exception ex)
            {
                throw new EAException(EAException.EAErrorCode.PAYMENTTERMINAL_PROCESS_ERROR, string.Format("DAL exception {0}", ex), ex);
            }
        }

        /// <summary>
        /// Returns true only when the terminal or host reports itself healthy. An empty, unknown or
        /// event payload gives false, and transport failures throw.
        /// </summary>
        public async Task<bool> DiagnosticsAsync(string terminalId, int timeout, ConnectionType type)
        {
            return await Task.Run(async () =>
            {
                // The check sits inside the task, so an uninitialised or closed connection shows
                // up as a faulted task rather than a synchronous throw.
                if (!ConnectionConfigSuccess)
                {
                    Logger.Log(LoggingLevel.Error, "Configuration not successful, please check settings");
                    throw new EAException(EAException.EAErrorCode.PAYMENTTERMINAL_CONFIG_ERROR, "Configuration not successful, please check settings");
                }

                bool success = false;

                SaleToPOIRequest saleToPoiMessage = new SaleToPOIRequest();
                // ServiceID is eight digits of day, hour, minute and second, so two diagnoses sent
                // in the same second carry the same ID. SaleID is the configured merchant account.
                saleToPoiMessage.MessageHeader = new MessageHeader
                {
                    ProtocolVersion = "3.0",
                    MessageClass = "Service",
                    MessageType = "Request",
                    MessageCategory = "Diagnosis",
                    ServiceID = DateTime.Now.ToString("ddHHmmss"),
                    SaleID = client.Config.MerchantAccount,
                    POIID = terminalId
                };


                saleToPoiMessage.MessagePayload = new DiagnosisRequest()
                {
                    HostDiagnosisFlag = true
                };

                // The diagnostics timeout holds for this request alone; the configured one is put
                // back after it.
                Client clientDiagnostics = client;
                // clientDiagnostics points to the same client, so other requests running at the
                // same time also see the diagnostics timeout until it is restored.
                int configuredTimeout = clientDiagnostics.Config.Timeout;
                try
                {
                    clientDiagnostics.Config.Timeout = timeout;
                    SaleToPOIResponse saleToPoiResponse = await ProcessTransactionAsync(saleToPoiMessage, type);

                    if (saleToPoiResponse.MessagePayload != null)
                    {
                        if (saleToPoiResponse.MessagePayload is DiagnosisResponse)
                        {
                            DiagnosisResponse diagnosisResponse = (DiagnosisResponse)saleToPoiResponse.MessagePayload;
                            if (diagnosisResponse.HostStatus != null)
                            {
                                // Only the first host status entry is checked, and the overall
                                // Result must also be "Success".
                                bool isReachableFlag = diagnosisResponse.HostStatus[0].IsReachableFlag;
                                success = diagnosisResponse.Response.Result.Equals("Success") && isReachableFlag;
                            }
                            else if (diagnosisResponse.POIStatus != null)
                            {
                                // The POI status is used only when no host status came back. It
                                // needs both a global "OK" and a communication OK flag.
                                success = (diagnosisResponse.POIStatus.GlobalStatus.Equals("OK") &&
                                    diagnosisResponse.POIStatus.CommunicationOKFlag);
                            }
                        }
                        else if (saleToPoiResponse.MessagePayload is EventNotification)
                        {
                            EventNotification notification = (EventNotification)saleToPoiResponse.MessagePayload;
                            // An event notification counts as a failed diagnosis. It is logged and
                            // false is returned.
                            Logger.Log(LoggingLevel.Error, string.Format("Diagnosis not successful, EventToNotify={0}; EventDetails={1}", notification.EventToNotify, notification.EventDetails));
                        }
                    }
                }
                catch (EAException ea)
                {
                    Logger.Log(LoggingLevel.Error, "Exception thrown when sending Diagnostics request, message=" + ea.Message);
                    // EAExceptions, such as those from ProcessTransactionAsync, are rethrown
                    // unchanged so their codes are kept.
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.Log(LoggingLevel.Error, "Exception thrown when sending Diagnostics request, message=" + ex.Message);
                    // Any other failure is reported as the terminal being unreachable.
                    throw new EAException(EAException.EAErrorCode.EXTERNALTERMINAL_UNREACHABLE, "Exception thrown when sending Diagnostics request, message=" + ex.Message, ex);
                }
                finally
                {
                    // Runs on success and on every throw, so the configured timeout is always put
                    // back.
                    clientDiagnostics.Config.Timeout = configuredTimeout;
                }

                return success;
            });
        }

        public void CloseConnection()
        {
            // The encryption details and stored connection type are kept. Only the client and the
            // success flag are reset.
            client = null;
            ConnectionConfigSuccess = false;
        }

        private void OnLogReceived(string message)
        {
            Logger.Log(LoggingLevel.Information, message);
        }
    }
}
