/*
 * Polls a payment terminal with diagnostics calls until it answers or TerminateConnection is set,
 * reporting progress through ReconnectInProgress; both static flags are cleared when polling ends.
 */
using System;
using System.Threading.Tasks;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;
using MelveDex.Engine.Plugin.AdyenCom.COM;

namespace MelveDex.Engine.Plugin.AdyenCom
{
    class Restore
    {
        /// <summary>
        /// Other code sets this to stop the polling loop; it is cleared after the loop exits, so a
        /// stop request ends one run only.
        /// </summary>
        public static bool TerminateConnection { get; set; }
        public static bool ReconnectInProgress { get; set; }
        public static async Task<bool> CheckConnection(DAL dal, string terminalId, int timeout, ConnectionType connectionType)
        {
            return await Task.Run(async () =>
            {
                bool isOnline = false;
                ReconnectInProgress = true;
                while (!isOnline && !TerminateConnection)
                {
                    try
                    {
                        // Each attempt allows 2000 ms; a false result waits ten seconds before
                        // retrying.
                        if (await dal.DiagnosticsAsync(terminalId, 2000, connectionType))
                        {
                            isOnline = true;
                            Logger.Log(LoggingLevel.Information, "Reconnection was successful");
                        }
                        else
                        {
                            await Task.Delay(10 * 1000);
                            Logger.Log(LoggingLevel.Information, "Could not connect, reconnecting...");
                        }
                    }
                    catch (Exception ex)
                    {
                        // After an exception the loop retries at once, without the delay.
                        Logger.Log(LoggingLevel.Error, ex.Message);
                    }
                }
                ReconnectInProgress = false;
                TerminateConnection = false;
                return isOnline;
            });
        }
    }
}
