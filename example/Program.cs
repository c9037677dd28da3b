/*
 * Runs the stock plug-ins against the in-memory organization. It seeds a managed product with 10
 * in stock, an order at status 100001 with one line of 3, and both transfer types. It then
 * validates the order, fulfils it and cancels it, printing the stock after each step. Last it
 * stores a registration request and runs ActivateFreePlugin against the local licensing service.
 */
using System;
using Microsoft.Crm.Sdk.Samples;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Stubs;

namespace Example
{
    // Does the host's part: seeds an order on the in-memory organization and runs the plug-ins'
    // steps on it, as the CRM platform would.
    public class Program
    {
        public static void Main()
        {
            Organization organization = new Organization();
            Guid userId = Guid.NewGuid();

            Entity product = new Entity("product");
            product["sm_managestock"] = true;
            product["new_stock"] = 10m;
            Guid productId = organization.Create(product);

            Entity order = new Entity("salesorder");
            order["ordernumber"] = "ORD-1001";
            order["statuscode"] = new OptionSetValue(100001);
            Guid orderId = organization.Create(order);

            Entity line = new Entity("salesorderdetail");
            line["salesorderid"] = new EntityReference("salesorder", orderId);
            line["productid"] = new EntityReference("product", productId);
            line["quantity"] = 3m;
            organization.Create(line);

            // The tests expect the fulfilment tracking row's sm_typecode to point at the
            // "code-order" row, so both codes are kept exactly as written.
            foreach (string code in new[] { "code-order", "code-ordercancle" })
            {
                Entity transferType = new Entity("sm_transfertype");
                transferType["sm_code"] = code;
                organization.Create(transferType);
            }

            // The target carries salesorderid both as its Id and as an attribute, as the stored
            // order does, because Create adds the logical name plus "id" to each row.
            Entity target = new Entity("salesorder", orderId);
            target["salesorderid"] = orderId;
            target["statuscode"] = new OptionSetValue(100001);
            try
            {
                // No new_briritiafreedata row is seeded, so the tests expect this run to throw and
                // print the request to activate the plug-in.
                new PluginHost(organization, userId, target).Run(new ValidateSalesOrder());
                Console.WriteLine("ValidateSalesOrder: the order may be fulfilled.");
            }
            catch (InvalidPluginExecutionException e)
            {
                Console.WriteLine("ValidateSalesOrder: " + e.Message);
            }

            // This runs even when validation threw; the tests expect 10 − 3 = 7 to be printed.
            new PluginHost(organization, userId, target).Run(new StockPluginUpdate());
            Console.WriteLine("Stock after fulfilment: " + organization.Retrieve("product", productId, new ColumnSet("new_stock"))["new_stock"]);

            // The stored order is moved to status 4 before the step, so it agrees with the target;
            // the tests expect stock back at 10.
            order = new Entity("salesorder", orderId);
            order["statuscode"] = new OptionSetValue(4);
            organization.Update(order);
            target["statuscode"] = new OptionSetValue(4);
            new PluginHost(organization, userId, target).Run(new StockPluginUpdate());
            Console.WriteLine("Stock after cancellation: " + organization.Retrieve("product", productId, new ColumnSet("new_stock"))["new_stock"]);

            string address = "https://localhost:8443/DCRMFreePluginLicense.svc";
            System.ServiceModel.ServiceHost licenseServer = LicenseService.Open(address);
            Entity request = new Entity("new_briritiafreeuserdata");
            request["new_firstname"] = "Ada";
            request["new_lastname"] = "Lovelace";
            request["new_email"] = "ada@example.com";
            request["new_domain"] = "contoso.example";
            request["new_section"] = "dynamiccrm-stock-assistant";
            request["new_action"] = "register";
            Guid requestId = organization.Create(request);
            // The target is an EntityReference to the request row, not an Entity; the tests expect
            // "False," followed by the server's refusal message.
            RemoteExecutionContext context = new PluginHost(organization, userId, new EntityReference("new_briritiafreeuserdata", requestId)).Run(new ActivateFreePlugin(address, null));
            Console.WriteLine("ActivateFreePlugin UserResponse: " + context.OutputParameters["UserResponse"]);
            licenseServer.Close();
        }
    }
}
