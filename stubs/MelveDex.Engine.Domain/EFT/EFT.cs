// Replacement for the checkout engine's contract library: what the engine calls on a payment
// terminal plug-in, and the exceptions it throws.
using System;
using System.Threading.Tasks;

namespace MelveDex.Engine.Domain.EFT
{
    public delegate void EFTProgressUpdate(string message);

    public interface IEFT
    {
        event EFTProgressUpdate ProgressUpdate;
        Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest);
        Task<TransactionResponse> RefundAsync(RefundRequest refundRequest);
        Task<TransactionResponse> VoidAsync(VoidRequest voidRequest);
        Task<TransactionResponse> GetTransactionAsync(string EFTTransactionId = "");
        Task<string> GetLastRawTransactionDataAsync();
        Task CancelAsync();
        Task SendBatch();
    }

    public interface IPED
    {
        Task<SessionResponse> StartSessionAsync(string clientReferenceId);
        Task<SessionResponse> FinishSessionAsync();
    }

    public interface IPreAuth
    {
        Task<TransactionResponse> PreAuthAsync(PurchaseRequest preAuthRequest);
    }

    public enum ParamName
    {
        AmountBreakdown,
        TotalAmount,
        SurchargeAmount,
        TipAmount,
        CurrencyCode,
        TransactionId,
        EftTransactionId
    }

    public class EFTException : EngineException
    {
        public enum EFTErrorCode
        {
            RequestError,
            ResponseError,
            MissingRequestData,
            InvalidRequestData,
            InvalidEFTTransactionId,
            CashBackNotSupported,
            GeneralError
        }

        public EFTException(EFTErrorCode errorCode, string message, Exception innerException = null) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public EFTErrorCode ErrorCode { get; }
    }

    public class EFTArgumentException : EFTException
    {
        public EFTArgumentException(EFTErrorCode errorCode, ParamName paramName, string message) : base(errorCode, message)
        {
            ParamName = paramName;
        }

        public ParamName ParamName { get; }
    }
}
