/*
 * Drives each terminal operation end to end through EAManagement and its EFT, with the
 * QuickTerminal and SlowTerminal class fixtures providing the terminal. Each test takes a fresh
 * plug-in from TerminalFixture.Plugin(), which accepts an optional password and terminal id, so
 * connection state and event handlers never carry over between tests. Results are checked from the
 * engine's side: status events, response fields, receipts, raw data, progress messages and log
 * lines. The slow terminal answers late enough that the cancel and timeout paths can be reached
 * while a purchase is still open.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Adyen.EcommLibrary;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Plugin.AdyenCom.COM;
using Xunit;

namespace MelveDex.Engine.Plugin.AdyenCom.Tests
{
    /// <summary>
    /// Every terminal job through new EAManagement() and its GetEFT(), over the local connection
    /// to the stand-in terminal.
    /// </summary>
    public class TerminalTests : IClassFixture<QuickTerminal>
    {
        /// <summary>
        /// Builds a EUR purchase whose transaction id ends in a new GUID, so each purchase carries
        /// its own id; Purchase(25.5m, 10m) gives a total of 25.5 with 10 cashback.
        /// </summary>
        private static PurchaseRequest Purchase(decimal total, decimal cashback = 0)
        {
            return new PurchaseRequest
            {
                TransactionId = "SALE-" + System.Guid.NewGuid().ToString("N"),
                AmountBreakdown = new AmountBreakdown { TotalAmount = total, CashbackAmount = cashback, CurrencyCode = CurrencyCode.EUR }
            };
        }

        [Fact]
        public async Task Connecting_reaches_the_terminal_and_reports_Connected()
        {
            EAManagement plugin = TerminalFixture.Plugin();
            var statuses = new List<ConnectionStatus>();
            // The handler is attached before InitAsync so the status raised while connecting is
            // caught; exactly one Connected event is expected.
            plugin.ConnectionStatusChanged += statuses.Add;

            await plugin.InitAsync();

            Assert.Equal(new[] { ConnectionStatus.Connected }, statuses);
            Assert.True(await plugin.IsPairedAsync());
        }

        [Fact]
        public async Task The_connection_status_is_checked_at_the_terminal()
        {
            EAManagement plugin = TerminalFixture.Plugin();
            await plugin.InitAsync();

            Assert.Equal(ConnectionStatus.Connected, await plugin.GetConnectionStatusAsync());
        }

        [Fact]
        public async Task Unpairing_terminates_the_connection()
        {
            EAManagement plugin = TerminalFixture.Plugin();
            await plugin.InitAsync();
            // The list is attached only after InitAsync, so it records just the events raised by
            // unpairing and leaves out the Connected from connecting.
            var statuses = new List<ConnectionStatus>();
            plugin.ConnectionStatusChanged += statuses.Add;

            Assert.True(await plugin.UnpairDeviceAsync());

            Assert.Equal(new[] { ConnectionStatus.Terminated }, statuses);
            Assert.False(await plugin.IsPairedAsync());
        }

        [Fact]
        public async Task A_purchase_with_cashback_comes_back_approved_with_card_token_amounts_and_receipts()
        {
            PurchaseRequest request = Purchase(25.5m, 10m);

            TransactionResponse response = await TerminalFixture.Plugin().GetEFT().PurchaseAsync(request);

            // The tuple compares result code, authorization status and transaction type in one
            // assertion, so a failure shows the whole combination that came back.
            Assert.Equal((ResultCode.Success, AuthorizationStatus.Approved, TransactionType.Purchase), (response.ResultCode, response.AuthorizationStatus, response.TransactionType));
            // The engine's own TransactionId must be echoed back, while EFTTransactionId is the
            // separate id the terminal assigns.
            Assert.Equal(request.TransactionId, response.TransactionId);
            Assert.False(string.IsNullOrEmpty(response.EFTTransactionId));
            Assert.Equal((25.5m, 10m, CurrencyCode.EUR), (response.AmountBreakdown.TotalAmount, response.AmountBreakdown.CashbackAmount, response.AmountBreakdown.CurrencyCode));
            // The masked number, issuer and verification method are the card details the terminal
            // reports for this purchase.
            Assert.Equal(("541333 **** 9999", "mc", EFTVerificationMethod.Pin), (response.MaskedCardNumber, response.CardIssuer, response.VerificationMethod));
            Assert.False(string.IsNullOrEmpty(response.Token));
            // Each receipt opens with its copy header; Trim is needed because receipt lines are
            // padded.
            Assert.Equal("MERCHANT COPY", response.MerchantReceipt.Lines[0].Trim());
            Assert.Equal("CUSTOMER COPY", response.CustomerReceipt.Lines[0].Trim());
            // The cashback line must appear as one whole padded line on the customer receipt, with
            // amount and currency laid out as shown.
            Assert.Contains("Cashback                       EUR 10.00", response.CustomerReceipt.Lines);
            // Every merchant receipt line must be exactly 40 characters, matching the default
            // receipt width setting.
            Assert.All(response.MerchantReceipt.Lines, line => Assert.Equal(40, line.Length));
        }

        [Fact]
        public async Task A_pre_auth_is_approved_for_its_amount()
        {
            // The cast only succeeds because the EFT also implements IPreAuth, one of the features
            // the plug-in reports.
            var eft = (IPreAuth)TerminalFixture.Plugin().GetEFT();

            TransactionResponse response = await eft.PreAuthAsync(Purchase(80m));

            Assert.Equal((AuthorizationStatus.Approved, 80m), (response.AuthorizationStatus, response.AmountBreakdown.TotalAmount));
            Assert.False(string.IsNullOrEmpty(response.Token));
        }

        [Fact]
        public async Task A_refund_comes_back_as_a_refund()
        {
            var request = new RefundRequest { TransactionId = "RETURN-1", AmountBreakdown = new AmountBreakdown { TotalAmount = 7m, CurrencyCode = CurrencyCode.NOK } };

            TransactionResponse response = await TerminalFixture.Plugin().GetEFT().RefundAsync(request);

            Assert.Equal((TransactionType.Refund, AuthorizationStatus.Approved, 7m, CurrencyCode.NOK),
                (response.TransactionType, response.AuthorizationStatus, response.AmountBreakdown.TotalAmount, response.AmountBreakdown.CurrencyCode));
            // A refund returns no card token, unlike the purchase and pre-auth tests, which both
            // expect one.
            Assert.Null(response.Token);
        }

        [Fact]
        public async Task A_purchase_is_voided_by_its_terminal_transaction_id()
        {
            IEFT eft = TerminalFixture.Plugin().GetEFT();
            TransactionResponse purchase = await eft.PurchaseAsync(Purchase(12m));

            // The void names the purchase by the terminal's EFTTransactionId, not by the engine's
            // TransactionId.
            TransactionResponse response = await eft.VoidAsync(new VoidRequest { EFTTransactionId = purchase.EFTTransactionId });

            Assert.Equal((TransactionType.Void, ResultCode.Success, purchase.EFTTransactionId), (response.TransactionType, response.ResultCode, response.EFTTransactionId));
        }

        [Fact]
        public async Task The_last_transaction_is_fetched_and_another_id_is_refused()
        {
            IEFT eft = TerminalFixture.Plugin().GetEFT();
            TransactionResponse purchase = await eft.PurchaseAsync(Purchase(30m));

            TransactionResponse last = await eft.GetTransactionAsync(purchase.EFTTransactionId);

            Assert.Equal((purchase.TransactionId, 30m, AuthorizationStatus.Approved), (last.TransactionId, last.AmountBreakdown.TotalAmount, last.AuthorizationStatus));
            // Only the last transaction can be fetched; asking for any other id fails as invalid
            // request data.
            var e = await Assert.ThrowsAsync<EFTException>(() => eft.GetTransactionAsync("another"));
            Assert.Equal(EFTException.EFTErrorCode.InvalidRequestData, e.ErrorCode);
        }

        [Fact]
        public async Task The_last_transaction_is_fetched_raw()
        {
            IEFT eft = TerminalFixture.Plugin().GetEFT();
            TransactionResponse purchase = await eft.PurchaseAsync(Purchase(31m));

            string raw = await eft.GetLastRawTransactionDataAsync();

            // The raw data is the terminal's JSON reply to a transaction status request, and it
            // must carry the purchase's terminal id.
            Assert.StartsWith("{\"SaleToPOIResponse\":", raw);
            Assert.Contains("\"TransactionStatusResponse\":", raw);
            Assert.Contains(purchase.EFTTransactionId, raw);
        }

        [Fact]
        public async Task Progress_updates_and_log_lines_reach_the_engine()
        {
            EAManagement plugin = TerminalFixture.Plugin();
            var log = new LogLines();
            plugin.SetLogService(log);
            IEFT eft = plugin.GetEFT();
            var progress = new List<string>();
            eft.ProgressUpdate += progress.Add;

            await eft.PurchaseAsync(Purchase(5m));

            // A successful purchase reports exactly these three progress messages in this order:
            // validating, sending, then receiving.
            Assert.Equal(new[] { "Validating data", "Sending purchase request", "Received purchase response" }, progress);
            // The log receives the method name as a line of its own and a line carrying the raw
            // payment response JSON.
            Assert.Contains("PurchaseAsync()", log.Lines);
            Assert.Contains(log.Lines, line => line.Contains("\"PaymentResponse\":"));
        }

        [Fact]
        public async Task A_password_never_set_is_refused_before_anything_is_sent()
        {
            // With no password the refusal is a configuration error raised during InitAsync,
            // before anything is sent.
            var e = await Assert.ThrowsAsync<EAException>(() => TerminalFixture.Plugin(password: null).InitAsync());

            Assert.Equal(EAException.EAErrorCode.PAYMENTTERMINAL_CONFIG_ERROR, e.ErrorCode);
        }

        [Fact]
        public async Task A_wrong_password_is_refused_by_the_terminal()
        {
            // A wrong password does reach the terminal, which answers 403; the plug-in raises that
            // as a ConnectionType error with the status in its message.
            var e = await Assert.ThrowsAsync<EAException>(() => TerminalFixture.Plugin(password: "wrong").InitAsync());

            Assert.Equal(EAException.EAErrorCode.ConnectionType, e.ErrorCode);
            Assert.Contains("403", e.Message);
        }

        [Fact]
        public async Task A_terminal_id_the_terminal_does_not_have_is_not_connected()
        {
            // InitAsync completes without throwing for a terminal id the terminal does not have;
            // only IsPairedAsync reveals that no connection exists.
            EAManagement plugin = TerminalFixture.Plugin(terminalId: "P400-OTHER");

            await plugin.InitAsync();

            Assert.False(await plugin.IsPairedAsync());
        }
    }

    /// <summary>
    /// A terminal whose card takes longer than the plug-in waits for an answer.
    /// </summary>
    public class SlowTerminalTests : IClassFixture<SlowTerminal>
    {
        [Fact]
        public async Task A_cancel_aborts_the_running_purchase()
        {
            IEFT eft = TerminalFixture.Plugin().GetEFT();
            // Completed once the purchase request is reported as sent, so the cancel cannot go out
            // before the purchase is under way.
            var sent = new TaskCompletionSource();
            eft.ProgressUpdate += message => { if (message == "Sending purchase request") sent.TrySetResult(); };
            var request = new PurchaseRequest { TransactionId = "SALE-C", AmountBreakdown = new AmountBreakdown { TotalAmount = 9m, CurrencyCode = CurrencyCode.EUR } };
            Task<TransactionResponse> purchase = eft.PurchaseAsync(request);
            await sent.Task;
            // The extra 200 ms lets the purchase request get past its progress message before the
            // cancel is sent.
            await Task.Delay(200);

            await eft.CancelAsync();

            // The cancelled purchase still completes without throwing and reports
            // CancelButContinue.
            Assert.Equal(AuthorizationStatus.CancelButContinue, (await purchase).AuthorizationStatus);
        }

        [Fact]
        public async Task A_purchase_waits_for_the_card_after_the_connection_check()
        {
            var request = new PurchaseRequest { TransactionId = "SALE-S", AmountBreakdown = new AmountBreakdown { TotalAmount = 9m, CurrencyCode = CurrencyCode.EUR } };

            TransactionResponse response = await TerminalFixture.Plugin().GetEFT().PurchaseAsync(request);

            // On the slow terminal a purchase with the plug-in's own timeout still ends approved;
            // only the next test, which lowers the timeout, makes it fail.
            Assert.Equal(AuthorizationStatus.Approved, response.AuthorizationStatus);
        }

        [Fact]
        public async Task A_purchase_that_times_out_sends_the_cancel_and_fails_with_the_timeout_code()
        {
            EAManagement plugin = TerminalFixture.Plugin();
            // ValidateSettingsAsync runs first so the DAL holds its client before reflection reads
            // the private "client" field.
            await plugin.ValidateSettingsAsync();
            var client = (Client)typeof(DAL).GetField("client", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin.dal);
            // Lowering Config.Timeout to 1000 ms makes the slow card outlast the client's wait.
            client.Config.Timeout = 1000;
            IEFT eft = plugin.GetEFT();
            var progress = new List<string>();
            eft.ProgressUpdate += progress.Add;
            var request = new PurchaseRequest { TransactionId = "SALE-T", AmountBreakdown = new AmountBreakdown { TotalAmount = 9m, CurrencyCode = CurrencyCode.EUR } };

            var e = await Assert.ThrowsAsync<EAException>(() => eft.PurchaseAsync(request));

            Assert.Equal(EAException.EAErrorCode.RequestTimeout, e.ErrorCode);
            // Skip(2) drops the validating and sending messages; after the timeout the plug-in
            // sends a cancel and reports its response before it throws.
            Assert.Equal(new[] { "Sending cancel request", "Received cancel response" }, progress.Skip(2));
            // GetTransactionAsync with no id returns the last transaction, which the cancel has
            // left as CancelButContinue.
            Assert.Equal(AuthorizationStatus.CancelButContinue, (await eft.GetTransactionAsync()).AuthorizationStatus);
        }
    }
}
