// Replacement for the payment client library: the provider's environments.
namespace Adyen.EcommLibrary.Model.Enum
{
    public enum Environment
    {
        TEST,
        LIVE
    }
}
