/*
 * Tests the plug-in's behaviour that needs no terminal: default settings and their validators, the
 * list of supported features, and the argument checks that EFT and connection calls run before any
 * request leaves. Each test builds its own EAManagement, so a setting changed in one test never
 * reaches another. Every refusal checked here must come from the plug-in's own checks, since no
 * connection exists while they run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;
using Xunit;

namespace MelveDex.Engine.Plugin.AdyenCom.Tests
{
    /// <summary>
    /// The plug-in as the engine creates it, before any terminal is reached. Its connection stays
    /// on the default cloud type, so nothing here is sent anywhere.
    /// </summary>
    public class PluginTests
    {
        [Fact]
        public void Settings_are_registered_with_defaults_and_refuse_what_their_validators_reject()
        {
            // The settings come from a fresh EAManagement, so the values read are the registered
            // defaults and not values left by an earlier test.
            ISettingsService settings = new EAManagement().GetSettingsService();

            Assert.Equal(40, settings.GetValueInt(SettingType.EXTERNAL_TERMINAL_RECEIPT_WIDTH));
            Assert.Equal(ConnectionType.CLOUD, settings.GetValueConnectionType(SettingType.EXTERNAL_TERMINAL_CONNECTION_TYPE));
            // Each refused SetValue exercises one validator: an address octet above 255, an
            // environment value outside the accepted set, a receipt width of 10, and free text as
            // a management identifier.
            Assert.Throws<ArgumentException>(() => settings.SetValue(SettingType.EXTERNAL_TERMINAL_IP_ADDRESS, "300.1.1.1"));
            Assert.Throws<ArgumentException>(() => settings.SetValue(SettingType.EXTERNAL_TERMINAL_ENVIRONMENT, "PROD"));
            Assert.Throws<ArgumentException>(() => settings.SetValue(SettingType.EXTERNAL_TERMINAL_RECEIPT_WIDTH, 10));
            Assert.Throws<ArgumentException>(() => settings.SetValue(SettingType.EXTERNAL_TERMINAL_MANAGEMENT_IDENTIFIER, "other text"));
            Assert.Equal("127.0.0.1", settings.GetValueString(SettingType.EXTERNAL_TERMINAL_IP_ADDRESS));

            // The connection type is set from its string name and read back as the enum, so the
            // setter must parse "LOCAL" into ConnectionType.LOCAL.
            settings.SetValue(SettingType.EXTERNAL_TERMINAL_CONNECTION_TYPE, "LOCAL");
            settings.SetValue(SettingType.EXTERNAL_TERMINAL_IP_ADDRESS, "10.1.2.3");
            Assert.Equal(ConnectionType.LOCAL, settings.GetValueConnectionType(SettingType.EXTERNAL_TERMINAL_CONNECTION_TYPE));
            Assert.Equal("10.1.2.3", settings.GetValueString(SettingType.EXTERNAL_TERMINAL_IP_ADDRESS));
        }

        [Fact]
        public async Task Plugin_features_are_the_interfaces_its_EFT_implements()
        {
            List<InterfaceTypes> features = await new EAManagement().GetPluginFeaturesAsync();

            // Assert.Equal compares the sequences element by element, so the features must also
            // come back in this order.
            Assert.Equal(new[] { InterfaceTypes.EFT, InterfaceTypes.PED, InterfaceTypes.PreAuth }, features);
        }

        /// <summary>
        /// Each row is one invalid purchase: total, surcharge, tip, currency and transaction id,
        /// then the parameter and error code the refusal must name. A zero or negative total counts
        /// as missing data, while a surcharge or tip of 1 is refused as invalid data; XXX, the ISO
        /// code for no currency, and an empty id also count as missing.
        /// </summary>
        public static IEnumerable<object[]> BadPurchases()
        {
            yield return new object[] { 0m, 0m, 0m, CurrencyCode.EUR, "T1", ParamName.TotalAmount, EFTException.EFTErrorCode.MissingRequestData };
            yield return new object[] { -5m, 0m, 0m, CurrencyCode.EUR, "T1", ParamName.TotalAmount, EFTException.EFTErrorCode.MissingRequestData };
            yield return new object[] { 10m, 1m, 0m, CurrencyCode.EUR, "T1", ParamName.SurchargeAmount, EFTException.EFTErrorCode.InvalidRequestData };
            yield return new object[] { 10m, 0m, 1m, CurrencyCode.EUR, "T1", ParamName.TipAmount, EFTException.EFTErrorCode.InvalidRequestData };
            yield return new object[] { 10m, 0m, 0m, CurrencyCode.XXX, "T1", ParamName.CurrencyCode, EFTException.EFTErrorCode.MissingRequestData };
            yield return new object[] { 10m, 0m, 0m, CurrencyCode.EUR, "", ParamName.TransactionId, EFTException.EFTErrorCode.MissingRequestData };
        }

        [Theory]
        [MemberData(nameof(BadPurchases))]
        public async Task A_purchase_with_bad_data_is_refused_before_anything_is_sent(decimal total, decimal surcharge, decimal tip,
            CurrencyCode currency, string transactionId, ParamName param, EFTException.EFTErrorCode code)
        {
            var request = new PurchaseRequest
            {
                TransactionId = transactionId,
                AmountBreakdown = new AmountBreakdown { TotalAmount = total, SurchargeAmount = surcharge, TipAmount = tip, CurrencyCode = currency }
            };

            // The exception must come out of PurchaseAsync itself and must be the argument kind,
            // so both the parameter name and the error code can be checked.
            var e = await Assert.ThrowsAsync<EFTArgumentException>(() => new EAManagement().GetEFT().PurchaseAsync(request));

            Assert.Equal(param, e.ParamName);
            Assert.Equal(code, e.ErrorCode);
        }

        [Fact]
        public async Task A_void_without_an_EFT_transaction_id_is_refused()
        {
            // A VoidRequest built with no fields set has no EftTransactionId, and the refusal must
            // name that parameter.
            var e = await Assert.ThrowsAsync<EFTArgumentException>(() => new EAManagement().GetEFT().VoidAsync(new VoidRequest()));

            Assert.Equal(ParamName.EftTransactionId, e.ParamName);
        }

        [Fact]
        public async Task The_cloud_connection_is_refused_without_an_API_key()
        {
            // InitAsync on a fresh plug-in has no API key to use, and must fail with the
            // configuration error code.
            var e = await Assert.ThrowsAsync<EAException>(() => new EAManagement().InitAsync());

            Assert.Equal(EAException.EAErrorCode.PAYMENTTERMINAL_CONFIG_ERROR, e.ErrorCode);
        }
    }
}
