// A stand-in for the CRM platform: the host's part of one plug-in step. It hands the plug-in its
// execution context, the organization and a tracing service, then runs it.
using System;
using Microsoft.Xrm.Sdk;

namespace Stubs
{
    public class PluginHost : IServiceProvider, ITracingService
    {
        private readonly Organization organization;
        private readonly RemoteExecutionContext context = new RemoteExecutionContext();

        public PluginHost(Organization organization, Guid userId, object target)
        {
            this.organization = organization;
            context.UserId = userId;
            context.InputParameters["Target"] = target;
        }

        public RemoteExecutionContext Run(IPlugin plugin)
        {
            plugin.Execute(this);
            return context;
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext))
            {
                return context;
            }
            if (serviceType == typeof(IOrganizationServiceFactory))
            {
                return organization;
            }
            if (serviceType == typeof(ITracingService))
            {
                return this;
            }
            return null;
        }

        public void Trace(string format, params object[] args)
        {
            Console.Error.WriteLine(format, args);
        }
    }
}
