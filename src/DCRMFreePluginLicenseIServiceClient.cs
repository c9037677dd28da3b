#pragma warning disable 1591

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(ConfigurationName="DCRMFreePluginLicenseIService")]
public interface DCRMFreePluginLicenseIService {
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DCRMFreePluginLicenseIService/generateotp", ReplyAction="http://tempuri.org/DCRMFreePluginLicenseIService/generateotpResponse")]
    string generateotp(string firstname, string lastname, string email, string sku, string domain, string action, string otp);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DCRMFreePluginLicenseIService/generateotp", ReplyAction="http://tempuri.org/DCRMFreePluginLicenseIService/generateotpResponse")]
    System.Threading.Tasks.Task<string> generateotpAsync(string firstname, string lastname, string email, string sku, string domain, string action, string otp);
}

[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public class DCRMFreePluginLicenseIServiceClient : System.ServiceModel.ClientBase<DCRMFreePluginLicenseIService>, DCRMFreePluginLicenseIService {
    
    public DCRMFreePluginLicenseIServiceClient() {
    }
    
    public DCRMFreePluginLicenseIServiceClient(string endpointConfigurationName) : 
            base(endpointConfigurationName) {
    }
    
    public DCRMFreePluginLicenseIServiceClient(string endpointConfigurationName, string remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public DCRMFreePluginLicenseIServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public DCRMFreePluginLicenseIServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(binding, remoteAddress) {
    }
    
    public string generateotp(string firstname, string lastname, string email, string sku, string domain, string action, string otp) {
        return base.Channel.generateotp(firstname, lastname, email, sku, domain, action, otp);
    }
    
    public System.Threading.Tasks.Task<string> generateotpAsync(string firstname, string lastname, string email, string sku, string domain, string action, string otp) {
        return base.Channel.generateotpAsync(firstname, lastname, email, sku, domain, action, otp);
    }
}
#pragma warning restore 1591
