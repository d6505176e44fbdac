using MelveDex.Engine.Domain.Services;
using System;

namespace MelveDex.Engine.Plugin.AdyenCom
{
    /// <summary>
    /// Logger class is only used inside the project.
    /// The implementation specific DLL will set the static LogService to be called in the Log method.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Shared by all instances. Until SetLogService is called, Log does nothing.
        /// </summary>
        private static ILogService logService = null;

        /// <summary>
        /// Callable from the customer in the CheckoutDeviceImp.cs file.
        /// Used to set the LogService in the engine.
        /// </summary>
        /// <param name="logServiceImplementation"></param>
        public static void SetLogService(ILogService logServiceImplementation)
        {
            // Replaces the service for every caller. Passing null turns logging off.
            logService = logServiceImplementation;
        }

        /// <summary>
        /// Used by the engine to log messages to the log file.
        /// </summary>
        /// <param name="logLevel">Loglevel is set to put the important logs from others</param>
        /// <param name="message">Free text message to log.</param>
        public static void Log(LoggingLevel logLevel, string message)
        {
            // The timestamp is the local time at the moment of the call, not the moment the
            // service writes it.
            logService?.Log(DateTime.Now, logLevel, message);
        }
    }
}
