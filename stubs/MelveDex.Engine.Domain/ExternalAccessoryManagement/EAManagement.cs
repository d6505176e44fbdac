// Replacement for the checkout engine's contract library: what the engine calls on an external
// accessory plug-in, its connection types and states, and its exception.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.Services;

namespace MelveDex.Engine.Domain.ExternalAccessoryManagement
{
    public enum ConnectionType
    {
        CLOUD,
        LOCAL,
        Quick_setup
    }

    public enum ConnectionStatus
    {
        Down,
        Connected,
        Terminated
    }

    public enum EAMProperties
    {
    }

    public enum InterfaceTypes
    {
        EFT,
        PED,
        PreAuth
    }

    public delegate void ConnectionStatusChanged(ConnectionStatus status);

    public delegate void PairingEventHandler(string pairingCode);

    public interface IEAManagement
    {
        event PairingEventHandler PairingCodeCreated;
        event ConnectionStatusChanged ConnectionStatusChanged;
        Task InitAsync();
        Task<bool> IsPairedAsync();
        Task<bool> PairDeviceAsync(string pin = null);
        Task<bool> UnpairDeviceAsync();
        void EnteringBackgroundAsync();
        void EnteringForegroundAsync();
        Task<ConnectionStatus> GetConnectionStatusAsync();
        IEFT GetEFT();
        Task<Dictionary<EAMProperties, string>> GetPropertiesAsync();
        ISettingsService GetSettingsService();
        void SetLogService(ILogService logService);
        Task TerminateAsync();
        Task<List<InterfaceTypes>> GetPluginFeaturesAsync();
    }

    public static class InterfaceService
    {
        /// <summary>
        /// The engine features of a plug-in: the interfaces that the EFT it hands out implements.
        /// </summary>
        public static Task<List<InterfaceTypes>> GetTypesAsync(IEAManagement eaManagement)
        {
            IEFT eft = eaManagement.GetEFT();
            var types = new List<InterfaceTypes> { InterfaceTypes.EFT };
            if (eft is IPED)
                types.Add(InterfaceTypes.PED);
            if (eft is IPreAuth)
                types.Add(InterfaceTypes.PreAuth);
            return Task.FromResult(types);
        }
    }

    public class EAException : EngineException
    {
        public enum EAErrorCode
        {
            Unknown,
            ConnectionType,
            WrongConnectionSettings,
            UnknownEAManagementType,
            DeviceIsNotFound,
            RequestTimeout,
            PAYMENTTERMINAL_CONFIG_ERROR,
            PAYMENTTERMINAL_PROCESS_ERROR,
            EXTERNALTERMINAL_UNKNOWN_TYPE,
            EXTERNALTERMINAL_UNREACHABLE
        }

        public EAException(EAErrorCode errorCode, string message, Exception innerException = null) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public EAErrorCode ErrorCode { get; }
    }
}
