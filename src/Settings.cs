/*
 * Registers the plugin's settings with the host settings service, each with a display name, a
 * default value, a data type and a validation callback. The cloud connection uses the API key,
 * merchant and environment settings, and the local connection uses the IP address, key identifier
 * and password settings. Each validator parses the value from its ToString text and throws
 * ArgumentException with a user-facing message when it is wrong, or returns true when it is
 * accepted.
 */
using System;
using System.Linq;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;

namespace MelveDex.Engine.Plugin.AdyenCom
{
    internal static class Settings
    {
        /// <summary>
        /// Adds every setting to the given service and returns that same instance, so the call can
        /// be chained.
        /// </summary>
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            settingsService.AddSetting(new Setting(SettingType.EXTERNAL_TERMINAL_MANAGEMENT_IDENTIFIER, "Plugin Description",
                "Adyen is both cloud based solution and also has the possibility for a local connection that connects directly to a terminal by an ip address and port. API Key is needed for a secure communication and registration to the gateway.",
                DataType.Text, (value) => false, true, false, isAvailableOnlyForConsumerType: true));

            settingsService.AddSetting(new Setting(SettingType.PAYMENT_TERMINAL_ID_ADYENCOM, "Sale ID", "POSSystemID12345", DataType.Text, ValidateSaleId, isMandatory: true));
            settingsService.AddSetting(new Setting(SettingType.EXTERNAL_TERMINAL_RECEIPT_WIDTH, "Number of characters in the receipt line", 40, DataType.Number, ValidateReceiptLineWidth));
            settingsService.AddSetting(new Setting(SettingType.EXTERNAL_TERMINAL_ENVIRONMENT, "Environment", "TEST", DataType.Text, ValidateEnvironment, isMandatory: true));
            // Defaults to CLOUD and is shown as a combo box. ValidateConnectionType accepts only
            // text that parses as a ConnectionType.
            settingsService.AddSetting(new Setting(SettingType.EXTERNAL_TERMINAL_CONNECTION_TYPE, "Connection Type", ConnectionType.CLOUD, DataType.ComboBox, ValidateConnectionType, isMandatory: true));
            // The default of 0 passes ValidateTimeout, which rejects only negative numbers.
            settingsService.AddSetting(new Setting(SettingType.EXTERNAL_TERMINAL_TIMEOUT, "Timeout", 0, DataType.Number, ValidateTimeout));
            settingsService.AddSetting(new Setting(SettingType.PAYMENT_TERMINAL_PROCESSOR_MERCHANT_ID, "Merchant ID", "Test_MelriVik_POS", DataType.Text, ValidateMerchant, isMandatory: true));

            settingsService.AddSetting(new Setting(SettingType.PAYMENT_TERMINAL_CODE, "Terminal ID", "", DataType.Text, ValidateTerminalId, isMandatory: true));
            // Marked as encrypted, and an empty value is rejected by ValidateAPIKey.
            settingsService.AddSetting(new Setting(SettingType.EXTERNAL_TERMINAL_API_KEY_ID, "API Key for cloud connection", "", DataType.Text, ValidateAPIKey, isEncrypted: true));
            settingsService.AddSetting(new Setting(SettingType.EXTERNAL_TERMINAL_IP_ADDRESS, "IP for local connection", "127.0.0.1", DataType.Text, ValidateIP));
            settingsService.AddSetting(new Setting(SettingType.EXTERNAL_TERMINAL_KEY_IDENTIFIER, "Key for local connection", "", DataType.Text, ValidateMerchant, false, true));
            settingsService.AddSetting(new Setting(SettingType.EXTERNAL_TERMINAL_PASSWORD, "Password for local connection", "", DataType.Text, ValidateMerchant, false, true));

            return settingsService;
        }

        /// <summary>
        /// For example, "40" passes, "10" is rejected because the width must be more than 10, and
        /// "abc" fails to parse.
        /// </summary>
        private static Boolean ValidateReceiptLineWidth(object value)
        {
            int width;
            if (!int.TryParse(value.ToString(), out width))
                throw new ArgumentException("Line width must be an interger value.");

            if (width <= 10)
                throw new ArgumentException("Line width must be larger than 10");

            if (width > int.MaxValue)
                throw new ArgumentException("Line width can't be bigger than " + int.MaxValue + ".");

            return true;
        }

        private static Boolean ValidateIP(object value)
        {
            Logger.Log(LoggingLevel.Verbose, "Validating IP address");
            string ipAddress = value.ToString();
            //IP should be 4 unsigned integers separated by dot
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                Logger.Log(LoggingLevel.Error, "IP address can't be empty");
                throw new ArgumentException("IP address can't be empty.");
            }

            string[] integers = ipAddress.Split(new char[] { '.' });
            if (integers.Length != 4)
            {
                Logger.Log(LoggingLevel.Error, "IP address needs to be four integer values (0..254), separated by dots");
                throw new ArgumentException("IP address needs to be four integer values (0..254), separated by dots.");
            }
            // Each part must parse as a byte, so a part such as "300" or "x" rejects the whole
            // address.
            if (!integers.All(r => Byte.TryParse(r, out _)))
            {
                Logger.Log(LoggingLevel.Error, "IP address needs to be four integer values (0..254), separated by dots");
                throw new ArgumentException("IP address needs to be four integer values (0..254), separated by dots.");
            }

            return true;
        }

        /// <summary>
        /// Runs the same dotted-address checks as ValidateIP but logs nothing before throwing.
        /// </summary>
        private static Boolean ValidateHostAddress(object value)
        {
            Logger.Log(LoggingLevel.Verbose, "Validating IP address");
            string ipAddress = value.ToString();
            //IP should be 4 unsigned integers separated by dot
            if (string.IsNullOrWhiteSpace(ipAddress))
                throw new ArgumentException("IP address can't be empty.");

            string[] integers = ipAddress.Split(new char[] { '.' });
            if (integers.Length != 4)
                throw new ArgumentException("IP address needs to be four integer values (0..254), separated by dots.");
            if (!integers.All(r => Byte.TryParse(r, out _)))
                throw new ArgumentException("IP address needs to be four integer values (0..254), separated by dots.");

            return true;
        }

        /// <summary>
        /// Only an empty string is rejected. Whitespace-only text passes.
        /// </summary>
        private static Boolean ValidateTerminalId(object value)
        {
            if (value.ToString().Length == 0)
            {
                Logger.Log(LoggingLevel.Error, "Terminal ID must be set");
                throw new ArgumentException("Terminal ID must be set.");
            }
            return true;
        }

        /// <summary>
        /// Rejects only an empty value. CreateSettings also uses it for the local key identifier
        /// and password.
        /// </summary>
        private static Boolean ValidateMerchant(object value)
        {
            if (value.ToString().Length == 0)
            {
                Logger.Log(LoggingLevel.Error, "Merchant ID must be set");
                throw new ArgumentException("Merchant ID must be set.");
            }
            return true;
        }

        private static Boolean ValidateSaleId(object value)
        {
            if (value.ToString().Length == 0)
            {
                Logger.Log(LoggingLevel.Error, "Merchant ID must be set");
                throw new ArgumentException("Merchant ID must be set.");
            }
            return true;
        }

        private static Boolean ValidateConnectionType(object type)
        {
            // Uses the generic TryParse overload, which matches enum names case-sensitively, so
            // "CLOUD" passes and "cloud" is rejected.
            if (!Enum.TryParse(type.ToString(), out ConnectionType _))
            {
                Logger.Log(LoggingLevel.Error, "Could not parse type to ConnectionType, type: " + type.ToString());
                throw new ArgumentException("Could not parse type to ConnectionType");
            }
            return true;
        }

        private static Boolean ValidateEnvironment(object value)
        {
            // The value is upper-cased only for the check, so "live" and "Test" are accepted as
            // they are.
            string environment = value.ToString().ToUpper();
            if (environment.Length == 0)
            {
                Logger.Log(LoggingLevel.Error, "Environment must be set");
                throw new ArgumentException("Environment must be set.");
            }
            if (!environment.Equals("TEST") && !environment.Equals("LIVE"))
            {
                Logger.Log(LoggingLevel.Error, "Environment settings aren't right (LIVE/TEST)");
                throw new ArgumentException("Environment settings aren't right (LIVE/TEST).");
            }
            return true;
        }

        private static Boolean ValidateAPIKey(object value)
        {
            if (value.ToString().Length == 0)
            {
                Logger.Log(LoggingLevel.Error, "API Key must be set");
                throw new ArgumentException("API Key must be set.");
            }
            return true;
        }

        /// <summary>
        /// "30" and "0" pass, "-5" is rejected as negative, and "abc" or an out-of-range number is
        /// rejected as not a number.
        /// </summary>
        private static Boolean ValidateTimeout(object value)
        {
            try
            {
                int timeout = Int32.Parse(value.ToString());
                if (timeout < 0)
                {
                    Logger.Log(LoggingLevel.Error, "Timout must be a possitive number, timeout=" + timeout);
                    throw new ArgumentException("Timout must be a possitive number");
                }
            }
            catch (ArgumentException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log(LoggingLevel.Error, "Timout must be a number, message=" + ex.Message);
                throw new ArgumentException("Timout must be a number");
            }
            return true;
        }
    }
}
