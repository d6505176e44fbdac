using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;
using Microsoft.AspNetCore.Builder;
using PaymentTerminal;
using Xunit;

// The stand-in terminal has one address, and the plug-in logs through one static logger.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveDex.Engine.Plugin.AdyenCom.Tests
{
    /// <summary>
    /// Starts the stand-in terminal for a test class, and makes plug-ins set up for it as the
    /// engine does.
    /// </summary>
    public abstract class TerminalFixture : IAsyncLifetime
    {
        public const string TerminalId = "P400-TEST";
        public const string KeyIdentifier = "KEY1";
        public const string Password = "terminal-password";
        private WebApplication terminal;

        protected abstract int CardMilliseconds { get; }

        public async Task InitializeAsync()
        {
            // The terminal shares this process's thread pool with the plug-in, whose requests
            // block a thread each while they wait.
            ThreadPool.SetMinThreads(16, 16);
            terminal = Terminal.Build(TerminalId, KeyIdentifier, Password, CardMilliseconds);
            await terminal.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await terminal.StopAsync();
            await terminal.DisposeAsync();
        }

        public static EAManagement Plugin(string password = Password, string terminalId = TerminalId)
        {
            var plugin = new EAManagement();
            ISettingsService settings = plugin.GetSettingsService();
            settings.SetValue(SettingType.EXTERNAL_TERMINAL_CONNECTION_TYPE, ConnectionType.LOCAL);
            settings.SetValue(SettingType.PAYMENT_TERMINAL_CODE, terminalId);
            settings.SetValue(SettingType.EXTERNAL_TERMINAL_KEY_IDENTIFIER, KeyIdentifier);
            if (password != null)
                settings.SetValue(SettingType.EXTERNAL_TERMINAL_PASSWORD, password);
            return plugin;
        }
    }

    public class QuickTerminal : TerminalFixture
    {
        protected override int CardMilliseconds => 0;
    }

    public class SlowTerminal : TerminalFixture
    {
        protected override int CardMilliseconds => 3000;
    }

    public class LogLines : ILogService
    {
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        public void Log(DateTime time, LoggingLevel level, string message)
        {
            Lines.Enqueue(message);
        }
    }
}
