// Replacement for the checkout engine's contract library: the requests the engine sends to a
// payment terminal plug-in and the responses it gets back.
namespace MelveDex.Engine.Domain.EFT
{
    public enum TransactionType
    {
        Purchase,
        Refund,
        Void,
        Authorization
    }

    public enum AuthorizationStatus
    {
        Approved,
        ErrorCanceledClientSystemDecline,
        CancelButContinue
    }

    public enum ResultCode
    {
        Success,
        Failure
    }

    public enum EFTVerificationMethod
    {
        NotSet,
        Pin,
        Signature
    }

    public class AmountBreakdown
    {
        public decimal TotalAmount { get; set; }
        public decimal CashbackAmount { get; set; }
        public decimal SurchargeAmount { get; set; }
        public decimal TipAmount { get; set; }
        public CurrencyCode CurrencyCode { get; set; } = CurrencyCode.XXX;
    }

    public class BaseRequest
    {
        public AmountBreakdown AmountBreakdown { get; set; } = new AmountBreakdown();
        public string TransactionId { get; set; }
    }

    public class PurchaseRequest : BaseRequest
    {
        public bool AskGratuity { get; set; }
    }

    public class RefundRequest : BaseRequest
    {
    }

    public class VoidRequest : BaseRequest
    {
        public string EFTTransactionId { get; set; }
    }

    public class TransactionResponse
    {
        public string TransactionId { get; set; }
        public string EFTTransactionId { get; set; }
        public TransactionType TransactionType { get; set; }
        public AuthorizationStatus AuthorizationStatus { get; set; }
        public ResultCode ResultCode { get; set; }
        public EFTVerificationMethod VerificationMethod { get; set; }
        public AmountBreakdown AmountBreakdown { get; set; }
        public string MaskedCardNumber { get; set; }
        public string CardIssuer { get; set; }
        public string Token { get; set; }
        public string EftMessage { get; set; }
        public Receipt CustomerReceipt { get; set; }
        public Receipt MerchantReceipt { get; set; }
    }

    public class SessionResponse
    {
    }
}
