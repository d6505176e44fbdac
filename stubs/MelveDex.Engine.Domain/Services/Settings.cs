// Replacement for the checkout engine's contract library: a plug-in's settings, each with its
// default and validator, held by the SettingsService that the engine reads and sets.
using System;
using System.Collections.Generic;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;

namespace MelveDex.Engine.Domain.Services
{
    public enum SettingType
    {
        EXTERNAL_TERMINAL_MANAGEMENT_IDENTIFIER,
        PAYMENT_TERMINAL_ID_ADYENCOM,
        EXTERNAL_TERMINAL_RECEIPT_WIDTH,
        EXTERNAL_TERMINAL_ENVIRONMENT,
        EXTERNAL_TERMINAL_CONNECTION_TYPE,
        EXTERNAL_TERMINAL_TIMEOUT,
        PAYMENT_TERMINAL_PROCESSOR_MERCHANT_ID,
        PAYMENT_TERMINAL_CODE,
        EXTERNAL_TERMINAL_API_KEY_ID,
        EXTERNAL_TERMINAL_IP_ADDRESS,
        EXTERNAL_TERMINAL_KEY_IDENTIFIER,
        EXTERNAL_TERMINAL_PASSWORD
    }

    public enum DataType
    {
        Text,
        Number,
        ComboBox
    }

    public class Setting
    {
        public Setting(SettingType type, string name, object defaultValue, DataType dataType, Func<object, bool> validate,
            bool isReadOnly = false, bool isEncrypted = false, bool isMandatory = false, bool isAvailableOnlyForConsumerType = false)
        {
            Type = type;
            Name = name;
            Value = defaultValue;
            Validate = validate;
        }

        public SettingType Type { get; }
        public string Name { get; }
        public object Value { get; set; }
        public Func<object, bool> Validate { get; }
    }

    public interface ISettingsService
    {
        void AddSetting(Setting setting);
        void SetValue(SettingType type, object value);
        string GetValueString(SettingType type);
        int GetValueInt(SettingType type);
        ConnectionType GetValueConnectionType(SettingType type);
    }

    public class SettingsService : ISettingsService
    {
        private readonly Dictionary<SettingType, Setting> settings = new Dictionary<SettingType, Setting>();
        private readonly string pluginName;

        public SettingsService(string pluginName)
        {
            this.pluginName = pluginName;
        }

        public void AddSetting(Setting setting)
        {
            settings[setting.Type] = setting;
        }

        /// <summary>
        /// Runs the setting's validator first: a value it throws on or returns false for is not set.
        /// </summary>
        public void SetValue(SettingType type, object value)
        {
            Setting setting = Get(type);
            if (!setting.Validate(value))
                throw new ArgumentException($"{setting.Name} can't be set to {value}");
            setting.Value = value;
        }

        public string GetValueString(SettingType type)
        {
            return Get(type).Value?.ToString();
        }

        public int GetValueInt(SettingType type)
        {
            return int.Parse(GetValueString(type));
        }

        public ConnectionType GetValueConnectionType(SettingType type)
        {
            return Enum.Parse<ConnectionType>(GetValueString(type), true);
        }

        private Setting Get(SettingType type)
        {
            if (!settings.TryGetValue(type, out Setting setting))
                throw new ArgumentException($"{pluginName} has no setting {type}");
            return setting;
        }
    }
}
