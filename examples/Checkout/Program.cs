// The engine's part and no more: loads the plug-in as the checkout engine does, connects it to
// the terminal on this machine and makes one purchase.
//   dotnet run --project examples/Checkout -- AMOUNT CURRENCY
using System;
using System.Globalization;
using System.Threading.Tasks;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;
using MelveDex.Engine.Plugin.AdyenCom;

namespace Checkout
{
    public class Program
    {
        /// <summary>
        /// Log service handed to the plug-in. Each entry becomes one console line with the time as
        /// hours, minutes and seconds, then the level and the message.
        /// </summary>
        private class ConsoleLog : ILogService
        {
            public void Log(DateTime time, LoggingLevel level, string message)
            {
                Console.WriteLine($"{time:HH:mm:ss} {level}: {message}");
            }
        }

        public static async Task Main(string[] args)
        {
            var plugin = new EAManagement();
            plugin.SetLogService(new ConsoleLog());
            ISettingsService settings = plugin.GetSettingsService();
            settings.SetValue(SettingType.EXTERNAL_TERMINAL_CONNECTION_TYPE, ConnectionType.LOCAL);
            settings.SetValue(SettingType.PAYMENT_TERMINAL_CODE, "P400-0001");
            settings.SetValue(SettingType.EXTERNAL_TERMINAL_KEY_IDENTIFIER, "KEY1");
            settings.SetValue(SettingType.EXTERNAL_TERMINAL_PASSWORD, "terminal-password");
            await plugin.InitAsync();

            IEFT eft = plugin.GetEFT();
            // The handler is subscribed before PurchaseAsync is awaited, so progress messages
            // raised during the purchase are printed. Any raised earlier are not seen.
            eft.ProgressUpdate += message => Console.WriteLine("Progress: " + message);
            // The transaction id is "SALE-" followed by the local time as fourteen digits, from
            // year to second. AMOUNT is parsed with the invariant culture, so "12.50" is twelve
            // and a half on any machine. "12,50" reads the comma as a group separator and gives
            // 1250. With fewer than two arguments, IndexOutOfRangeException is thrown before the
            // purchase is requested.
            TransactionResponse response = await eft.PurchaseAsync(new PurchaseRequest
            {
                TransactionId = "SALE-" + DateTime.Now.ToString("yyyyMMddHHmmss"),
                AmountBreakdown = new AmountBreakdown
                {
                    TotalAmount = decimal.Parse(args[0], CultureInfo.InvariantCulture),
                    CurrencyCode = CurrencyCodeService.Instance.GetCurrencyCode(args[1])
                }
            });

            Console.WriteLine($"Result: {response.ResultCode}, {response.AuthorizationStatus}");
            Console.WriteLine($"Transaction: {response.TransactionId}, terminal transaction: {response.EFTTransactionId}");
            Console.WriteLine($"Card: {response.MaskedCardNumber} ({response.CardIssuer})");
            Console.WriteLine($"Amounts: {response.AmountBreakdown.TotalAmount} {response.AmountBreakdown.CurrencyCode}, cashback {response.AmountBreakdown.CashbackAmount}");
            // Prints the merchant receipt first, then the customer's. Each starts after an empty
            // line and puts every receipt line on its own console line.
            foreach (Receipt receipt in new[] { response.MerchantReceipt, response.CustomerReceipt })
                Console.WriteLine(Environment.NewLine + string.Join(Environment.NewLine, receipt.Lines));
        }
    }
}
