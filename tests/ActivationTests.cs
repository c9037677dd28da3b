/*
 * Tests ActivateFreePlugin on registration request rows, using a fresh in-memory organization for
 * each test. One case runs against a local licensing service that refuses. One case uses a request
 * id with no stored row. One case uses a port nothing listens on. Each test checks the
 * UserResponse output the plug-in leaves on the context it ran in.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Samples;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Stubs;
using Xunit;

namespace Tests
{
    public class ActivationTests
    {
        private readonly Organization organization = new Organization();

        private RemoteExecutionContext Activate(string address, Guid requestId)
        {
            EntityReference target = new EntityReference("new_briritiafreeuserdata", requestId);
            // A new user id is used on each call; the test cases check only outputs and stored
            // rows, so the caller's identity does not matter to them.
            return new PluginHost(organization, Guid.NewGuid(), target).Run(new ActivateFreePlugin(address, null));
        }

        private Guid AddRequest()
        {
            Entity request = new Entity("new_briritiafreeuserdata");
            request["new_firstname"] = "Ada";
            request["new_email"] = "ada@example.com";
            request["new_section"] = "dynamiccrm-stock-assistant";
            request["new_action"] = "register";
            return organization.Create(request);
        }

        [Fact]
        public void ActivationAnswersTheLicensingServersRefusal()
        {
            string address = "https://localhost:8443/DCRMFreePluginLicense.svc";
            ServiceHost host = LicenseService.Open(address);
            try
            {
                RemoteExecutionContext context = Activate(address, AddRequest());
                Assert.Equal("False," + LicenseService.RefusalMessage, context.OutputParameters["UserResponse"]);
                // Beyond the refusal text, the refusal must leave no licence row; RetrieveMultiple
                // gives an empty collection for a table that was never created.
                Assert.Empty(organization.RetrieveMultiple(new QueryExpression("new_briritiafreedata")).Entities);
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void ActivationLeavesUserResponseUnsetWithoutARequestRow()
        {
            // The new id matches no stored request, and the plug-in is expected to return without
            // setting UserResponse.
            RemoteExecutionContext context = Activate("https://localhost:8443/DCRMFreePluginLicense.svc", Guid.NewGuid());
            Assert.False(context.OutputParameters.Contains("UserResponse"));
        }

        [Fact]
        public void ActivationAnswersFalseWhenNothingListens()
        {
            // Binding port 0 lets the system pick a free port; stopping the listener at once
            // leaves that port closed, so the call fails to connect.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            RemoteExecutionContext context = Activate("https://localhost:" + port + "/DCRMFreePluginLicense.svc", AddRequest());
            Assert.StartsWith("False,", (string)context.OutputParameters["UserResponse"]);
        }
    }
}
