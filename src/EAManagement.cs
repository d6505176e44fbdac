/*
 * Manages the connection to an external payment terminal for a plugin. Connection settings are
 * read from a settings service and handed to the dal to open a connection, and connectionStatus
 * caches the result of dal diagnostics checks. InitAsync opens the connection and then pings.
 * PingService turns diagnostics results into a status and passes it to OnConnectionStatusChanged,
 * which raises ConnectionStatusChanged only on a real change. ValidateSettingsAsync reconnects
 * with TerminateAsync followed by InitAsync when the connection type changed or a local connection
 * lacks encryption details, and it throws when required settings are missing.
 */
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;
using MelveDex.Engine.Plugin.AdyenCom.COM;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveDex.Engine.Plugin.AdyenCom
{
    public class EAManagement : IEAManagement
    {
        internal DAL dal;
        public ISettingsService settingsService;
        /// <summary>
        /// True while the dal holds no encryption details; ValidateSettingsAsync uses it on a LOCAL
        /// connection to force a reconnect.
        /// </summary>
        public bool EncryptionDetailsIsNull
        {
            get
            {
                return dal.EncryptionDetails == null;
            }
        }
        /// <summary>
        /// Builds a new DAL and a SettingsService created from the plugin name string, then
        /// delegates to the internal constructor.
        /// </summary>
        public EAManagement() : this(new DAL(), new SettingsService("MelveDex.Engine.Plugin.Adyen"))
        {
        }

        /// <summary>
        /// Starts as Down, and afterwards only OnConnectionStatusChanged assigns it, so pairing
        /// checks read whatever the last ping or termination reported.
        /// </summary>
        protected ConnectionStatus connectionStatus = ConnectionStatus.Down;
        /// <summary>
        /// Any stored connection type other than Quick_setup differs from this value, so the first
        /// ValidateSettingsAsync call records that type and reconnects.
        /// </summary>
        private ConnectionType lastConnectionType = ConnectionType.Quick_setup; //Will trigger a termination and a soft connect at start.

        internal EAManagement(DAL dal, ISettingsService settingsService)
        {
            this.dal = dal;
            // The field holds whatever Settings.CreateSettings returns for the given service,
            // which may not be the same object that was passed in.
            this.settingsService = Settings.CreateSettings(settingsService);
        }

        public event PairingEventHandler PairingCodeCreated;
        public event ConnectionStatusChanged ConnectionStatusChanged;

        private async void OnConnectionDataChangedAsync()
        {
            await TerminateAsync();
            await InitAsync();
        }

        /// <summary>
        /// Settings are read fresh on each call, so later setting changes take effect on the next
        /// InitAsync. EngineException passes through unchanged and any other failure is wrapped as
        /// an Unknown EAException.
        /// </summary>
        public async Task InitAsync()
        {
            try
            {
                dal.InitializeConnection(
                    settingsService.GetValueString(SettingType.EXTERNAL_TERMINAL_ENVIRONMENT),
                    settingsService.GetValueString(SettingType.EXTERNAL_TERMINAL_API_KEY_ID),
                    settingsService.GetValueString(SettingType.PAYMENT_TERMINAL_PROCESSOR_MERCHANT_ID),
                    settingsService.GetValueConnectionType(SettingType.EXTERNAL_TERMINAL_CONNECTION_TYPE),
                    settingsService.GetValueString(SettingType.EXTERNAL_TERMINAL_IP_ADDRESS),
                    settingsService.GetValueString(SettingType.EXTERNAL_TERMINAL_KEY_IDENTIFIER),
                    settingsService.GetValueString(SettingType.EXTERNAL_TERMINAL_PASSWORD)
                    );

                await PingService(settingsService.GetValueConnectionType(SettingType.EXTERNAL_TERMINAL_CONNECTION_TYPE)); //Hard connect to update the connectionStatus
            }
            catch (Exception e)
            {
                if (e is EngineException)
                {
                    throw;
                }
                throw new EAException(EAException.EAErrorCode.Unknown, "Unknown error when initializing connection", e);
            }
        }

        /// <summary>
        /// Reads only the cached status and never contacts the terminal, so the answer is only as
        /// current as the last ping or terminate.
        /// </summary>
        public async Task<bool> IsPairedAsync()
        {
            return await Task.Run(() => connectionStatus.Equals(ConnectionStatus.Connected));
        }

        public async Task<bool> PairDeviceAsync(string pin = null)
        {
            return await Task.Run(() => connectionStatus.Equals(ConnectionStatus.Connected));
        }

        /// <summary>
        /// Reports true whenever TerminateAsync completes; an exception from TerminateAsync
        /// propagates instead.
        /// </summary>
        public async Task<bool> UnpairDeviceAsync()
        {
            await TerminateAsync();
            return true;
        }

        public async void EnteringBackgroundAsync()
        {
            await Task.Run(() => { });
        }

        public async void EnteringForegroundAsync()
        {
            await Task.Run(() => { });
        }

        /// <summary>
        /// Pings before returning, so the value reflects a fresh diagnostics call; a ping failure
        /// surfaces as an EAException.
        /// </summary>
        public async Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            Logger.Log(LoggingLevel.InfoLight, "GetConnectionStatusAsync()");
            await PingService(settingsService.GetValueConnectionType(SettingType.EXTERNAL_TERMINAL_CONNECTION_TYPE));
            return connectionStatus;
        }

        public IEFT GetEFT()
        {
            return new EFT(this);
        }

        public async Task<Dictionary<EAMProperties, string>> GetPropertiesAsync()
        {
            Logger.Log(LoggingLevel.InfoLight, "GetPropertiesAsync()");
            return await Task.Run(() => new Dictionary<EAMProperties, string>());
        }

        public ISettingsService GetSettingsService()
        {
            Logger.Log(LoggingLevel.InfoLight, "GetSettings()");
            return settingsService;
        }

        public void SetLogService(ILogService logService)
        {
            Logger.SetLogService(logService);
        }

        /// <summary>
        /// Terminated is reported before the dal connection is closed, so listeners are notified
        /// before dal.CloseConnection runs.
        /// </summary>
        public async Task TerminateAsync()
        {
            OnConnectionStatusChanged(ConnectionStatus.Terminated);
            dal.CloseConnection();
            await Task.Run(() => { });
        }

        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            return await InterfaceService.GetTypesAsync(this);
        }

        /// <summary>
        /// Both diagnostics calls sit inside the try, so an exception from either one is logged at
        /// Error and rethrown as a ConnectionType EAException, and the cached status stays as it
        /// was.
        /// </summary>
        public async Task PingService(ConnectionType connectionType)
        {
            try
            {
                ConnectionStatus tempStatus = ConnectionStatus.Down;
                // A failed first check is retried once with the same terminal code, 1000 timeout
                // and connection type; only two failures report Terminated.
                if (await dal.DiagnosticsAsync(settingsService.GetValueString(SettingType.PAYMENT_TERMINAL_CODE), 1000, connectionType))
                {
                    tempStatus = ConnectionStatus.Connected;
                }
               else if (await dal.DiagnosticsAsync(settingsService.GetValueString(SettingType.PAYMENT_TERMINAL_CODE), 1000, connectionType))
                {
                    tempStatus = ConnectionStatus.Connected;
                }
                else
                {
                    tempStatus = ConnectionStatus.Terminated;
                }
                // Raises no event when the result equals the current status, for example two
                // Connected pings in a row.
                OnConnectionStatusChanged(tempStatus);
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, e.Message);
                throw new EAException(EAException.EAErrorCode.ConnectionType, $"Exception thrown when checking the connection: Message={e.Message}", e);
            }
        }

        private async Task ReconnectAsync()
        {
            await TerminateAsync();
            await InitAsync();
        }

        /// <summary>
        /// The status is stored before handlers run, so a handler calling IsPairedAsync sees the
        /// new value.
        /// </summary>
        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            if (status != connectionStatus)
            {
                Logger.Log(LoggingLevel.Warning, $"Connection status changed to: {status.ToString()}");
                connectionStatus = status;
                ConnectionStatusChanged?.Invoke(status);
            }
        }

        internal async Task ValidateSettingsAsync()
        {
            // Runs first, so a changed connection type reconnects before the field checks below
            // are applied to it.
            if (lastConnectionType != settingsService.GetValueConnectionType(SettingType.EXTERNAL_TERMINAL_CONNECTION_TYPE))
            {
                // The new type is saved before reconnecting, so if InitAsync then throws, the next
                // call no longer sees a type change.
                lastConnectionType = settingsService.GetValueConnectionType(SettingType.EXTERNAL_TERMINAL_CONNECTION_TYPE);
                Logger.Log(LoggingLevel.Verbose, "wrong setting, reconnecting");
                await TerminateAsync();
                await InitAsync();
            }
            if (settingsService.GetValueConnectionType(SettingType.EXTERNAL_TERMINAL_CONNECTION_TYPE) == ConnectionType.CLOUD)
            {
                if (string.IsNullOrEmpty(settingsService.GetValueString(SettingType.EXTERNAL_TERMINAL_API_KEY_ID)))
                    throw new EAException(EAException.EAErrorCode.WrongConnectionSettings, $"APIkey is missing");
            }
            else if (settingsService.GetValueConnectionType(SettingType.EXTERNAL_TERMINAL_CONNECTION_TYPE) == ConnectionType.LOCAL)
            {
                // Any null or empty value among the IP address, key identifier and password throws
                // before the encryption details are checked.
                if (string.IsNullOrEmpty(settingsService.GetValueString(SettingType.EXTERNAL_TERMINAL_IP_ADDRESS)) || string.IsNullOrEmpty(settingsService.GetValueString(SettingType.EXTERNAL_TERMINAL_KEY_IDENTIFIER)) || string.IsNullOrEmpty(settingsService.GetValueString(SettingType.EXTERNAL_TERMINAL_PASSWORD)))
                    throw new EAException(EAException.EAErrorCode.WrongConnectionSettings, $"ip, keyid or password is missing");
                // A complete set of local settings with no encryption details in the dal triggers
                // TerminateAsync followed by InitAsync.
                if(EncryptionDetailsIsNull)
                {
                    Logger.Log(LoggingLevel.Verbose, "wrong setting, reconnecting");
                    await TerminateAsync();
                    await InitAsync();
                }
            }
            else
            {
                // Any other connection type throws, including Quick_setup, but only after the
                // type-change reconnect above may already have run.
                throw new EAException(EAException.EAErrorCode.WrongConnectionSettings, $"Connection type needs to be Cloud or Local");
            }
        }
    }
}
