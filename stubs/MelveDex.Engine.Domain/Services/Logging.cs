// Replacement for the checkout engine's contract library: the log service the engine hands to a plug-in.
using System;

namespace MelveDex.Engine.Domain.Services
{
    public enum LoggingLevel
    {
        Information,
        Info,
        InfoLight,
        Debug,
        Verbose,
        Warning,
        Error,
        Fatal
    }

    public interface ILogService
    {
        void Log(DateTime time, LoggingLevel level, string message);
    }
}
