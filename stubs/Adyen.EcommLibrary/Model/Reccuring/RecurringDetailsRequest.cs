// Replacement for the payment client library: the stored-card details lookup.
namespace Adyen.EcommLibrary.Model.Reccuring
{
    public class RecurringDetailsRequest
    {
        public string MerchantAccount { get; set; }
        public string ShopperReference { get; set; }
    }
}
