// Replacement for the payment client library: the terminal's messages, with the members the
// plug-in and the stand-in terminal read and set.
using System;

namespace Adyen.EcommLibrary.Model.Nexo
{
    public class SaleToPOIResponse
    {
        public MessageHeader MessageHeader { get; set; }
        public object MessagePayload { get; set; }
    }

    public class MessageHeader
    {
        public string ProtocolVersion { get; set; }
        public string MessageClass { get; set; }
        public string MessageCategory { get; set; }
        public string MessageType { get; set; }
        public string ServiceID { get; set; }
        public string SaleID { get; set; }
        public string POIID { get; set; }
    }

    public class Response
    {
        public string Result { get; set; }
        public string ErrorCondition { get; set; }
        public string AdditionalResponse { get; set; }
    }

    public class MessageReference
    {
        public string MessageCategory { get; set; }
        public string ServiceID { get; set; }
        public string SaleID { get; set; }
    }

    public class TransactionIdentification
    {
        public string TransactionID { get; set; }
        public DateTime TimeStamp { get; set; }
    }

    public class DiagnosisRequest
    {
        public bool HostDiagnosisFlag { get; set; }
    }

    public class DiagnosisResponse
    {
        public Response Response { get; set; }
        public POIStatus POIStatus { get; set; }
        public HostStatus[] HostStatus { get; set; }
    }

    public class POIStatus
    {
        public string GlobalStatus { get; set; }
        public bool CommunicationOKFlag { get; set; }
    }

    public class HostStatus
    {
        public bool IsReachableFlag { get; set; }
    }

    public class EventNotification
    {
        public string EventToNotify { get; set; }
        public string EventDetails { get; set; }
    }

    public class PaymentRequest
    {
        public SaleData SaleData { get; set; }
        public PaymentTransaction PaymentTransaction { get; set; }
        public PaymentData PaymentData { get; set; }
    }

    public class SaleData
    {
        public TransactionIdentification SaleTransactionID { get; set; }
        public string SaleReferenceID { get; set; }
        public string SaleToAcquirerData { get; set; }
        public string TokenRequestedType { get; set; }
    }

    public class PaymentTransaction
    {
        public AmountsReq AmountsReq { get; set; }
    }

    public class AmountsReq
    {
        public string Currency { get; set; }
        public decimal RequestedAmount { get; set; }
        public decimal? CashBackAmount { get; set; }
    }

    public class PaymentData
    {
        public string PaymentType { get; set; }
    }

    public class PaymentResponse
    {
        public Response Response { get; set; }
        public SaleData SaleData { get; set; }
        public POIData POIData { get; set; }
        public PaymentResult PaymentResult { get; set; }
        public PaymentReceipt[] PaymentReceipt { get; set; }
    }

    public class POIData
    {
        public TransactionIdentification POITransactionID { get; set; }
    }

    public class PaymentResult
    {
        public string PaymentType { get; set; }
        public PaymentInstrumentData PaymentInstrumentData { get; set; }
        public AmountsResp AmountsResp { get; set; }
        public string[] AuthenticationMethod { get; set; }
    }

    public class AmountsResp
    {
        public string Currency { get; set; }
        public decimal AuthorizedAmount { get; set; }
        public decimal? TipAmount { get; set; }
        public decimal? CashBackAmount { get; set; }
    }

    public class PaymentInstrumentData
    {
        public CardData CardData { get; set; }
    }

    public class CardData
    {
        public string PaymentBrand { get; set; }
        public string MaskedPAN { get; set; }
        public PaymentToken PaymentToken { get; set; }
    }

    public class PaymentToken
    {
        public string TokenValue { get; set; }
    }

    public class PaymentReceipt
    {
        public OutputContent OutputContent { get; set; }
    }

    public class OutputContent
    {
        public OutputText[] OutputText { get; set; }
    }

    public class OutputText
    {
        public string Text { get; set; }
    }

    public class ReversalRequest
    {
        public OriginalPOITransaction OriginalPOITransaction { get; set; }
        public string ReversalReason { get; set; }
    }

    public class OriginalPOITransaction
    {
        public TransactionIdentification POITransactionID { get; set; }
    }

    public class ReversalResponse
    {
        public Response Response { get; set; }
        public POIData POIData { get; set; }
    }

    public class TransactionStatusRequest
    {
        public MessageReference MessageReference { get; set; }
        public bool ReceiptReprintFlag { get; set; }
        public string[] DocumentQualifier { get; set; }
    }

    public class TransactionStatusResponse
    {
        public RepeatedMessageResponse RepeatedMessageResponse { get; set; }
    }

    public class RepeatedMessageResponse
    {
        public RepeatedResponseMessageBody RepeatedResponseMessageBody { get; set; }
    }

    public class RepeatedResponseMessageBody
    {
        public PaymentResponse PaymentResponse { get; set; }
        public ReversalResponse ReversalResponse { get; set; }
        public object MessagePayload { get; set; }
    }

    public class AbortRequest
    {
        public string AbortReason { get; set; }
        public MessageReference MessageReference { get; set; }
    }
}
