// A stand-in for the licensing server, which can't be reached here. It always refuses: no licence
// is ever granted through it.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

namespace Stubs
{
    public class LicenseService : DCRMFreePluginLicenseIService
    {
        public const string RefusalMessage = "This licensing server stand-in grants no licence.";

        // Hosts the stand-in at the address, on the binding ActivateFreePlugin uses.
        public static ServiceHost Open(string address)
        {
            ServiceHost host = new ServiceHost(typeof(LicenseService));
            host.AddServiceEndpoint(typeof(DCRMFreePluginLicenseIService), new CustomBinding(new HttpsTransportBindingElement()), address);
            host.Open();
            return host;
        }

        public string generateotp(string firstname, string lastname, string email, string sku, string domain, string action, string otp)
        {
            return "{\"issuccess\":false,\"resultcode\":\"refused\",\"resultmessage\":\"" + RefusalMessage + "\"}";
        }

        public Task<string> generateotpAsync(string firstname, string lastname, string email, string sku, string domain, string action, string otp)
        {
            return Task.FromResult(generateotp(firstname, lastname, email, sku, domain, action, otp));
        }
    }
}
