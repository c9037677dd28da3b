/*
 * Tests ValidateSalesOrder and StockPluginUpdate on one order. Each test gets a fresh organization
 * holding a managed product with 10m in stock, order ORD-7 at status 100001, and both transfer
 * types. Tests add lines with AddLine. They then call Run once or more, which writes the target to
 * the stored order before running the plug-in on it. Product and Tracking read back what the
 * plug-in changed.
 */
using System;
using System.Linq;
using Microsoft.Crm.Sdk.Samples;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Stubs;
using Xunit;

// Mono at times fails to load xunit.assert when test classes first call it from several
// threads at once ("Method has zero rva" in every test), so the classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class SalesOrderTests
    {
        private readonly Organization organization = new Organization();
        private readonly Guid userId = Guid.NewGuid();
        private readonly Guid productId;
        private readonly Guid orderId;
        /// <summary>
        /// Kept so a tracking row's sm_typecode can be matched to the "code-order" type.
        /// </summary>
        private readonly Guid orderTypeId;

        public SalesOrderTests()
        {
            Entity product = new Entity("product");
            product["sm_managestock"] = true;
            product["new_stock"] = 10m;
            productId = organization.Create(product);
            Entity order = new Entity("salesorder");
            order["ordernumber"] = "ORD-7";
            order["statuscode"] = new OptionSetValue(100001);
            orderId = organization.Create(order);
            Entity orderType = new Entity("sm_transfertype");
            orderType["sm_code"] = "code-order";
            orderTypeId = organization.Create(orderType);
            Entity cancelType = new Entity("sm_transfertype");
            cancelType["sm_code"] = "code-ordercancle";
            organization.Create(cancelType);
        }

        private void AddLine(decimal quantity)
        {
            Entity line = new Entity("salesorderdetail");
            line["salesorderid"] = new EntityReference("salesorder", orderId);
            line["productid"] = new EntityReference("product", productId);
            line["quantity"] = quantity;
            organization.Create(line);
        }

        // A null statuscode is a save that changes other fields and leaves the status as it is.
        private void Run(IPlugin plugin, int? statuscode)
        {
            // The target always carries salesorderid; statuscode is added only when given.
            Entity target = new Entity("salesorder", orderId);
            target["salesorderid"] = orderId;
            if (statuscode.HasValue)
            {
                target["statuscode"] = new OptionSetValue(statuscode.Value);
            }
            // Updating first keeps the stored order in step with the target. With a null status
            // only salesorderid is written, so after Run(p, 100001) and then Run(p, null) the
            // stored status stays 100001.
            organization.Update(target);
            new PluginHost(organization, userId, target).Run(plugin);
        }

        private Entity Product()
        {
            // ColumnSet(true) copies every attribute, so totals the plug-in added are present.
            return organization.Retrieve("product", productId, new ColumnSet(true));
        }

        private Entity[] Tracking()
        {
            QueryExpression query = new QueryExpression("sm_stocktracking") { ColumnSet = new ColumnSet(true) };
            return organization.RetrieveMultiple(query).Entities.ToArray();
        }

        [Fact]
        public void ValidateSalesOrderAsksForActivationWithoutAnActiveLicenceRow()
        {
            AddLine(3m);
            // No new_briritiafreedata row exists, so the licence check fails before any stock
            // check.
            InvalidPluginExecutionException e = Assert.Throws<InvalidPluginExecutionException>(() => Run(new ValidateSalesOrder(), 100001));
            Assert.Equal("Stock Assitant Plugin: Please activate plugin.", e.Message);
        }

        /// <summary>
        /// The last case leaves statuscode out. Even though 11 exceeds the stock of 10, no error is
        /// expected when the save does not set a status.
        /// </summary>
        [Theory]
        [InlineData("3", null)]
        [InlineData("11", "There is not sufficient stock to fulfill order.")]
        [InlineData("0.05", "Please enter appropriate quantity in order.")]
        [InlineData("11", null, null)]
        public void ValidateSalesOrderChecksQuantityAndStockBehindTheLicence(string quantity, string error, int? statuscode = 100001)
        {
            Entity licence = new Entity("new_briritiafreedata");
            licence["new_product"] = "dynamiccrm-stock-assistant";
            licence["new_isactive"] = true;
            organization.Create(licence);
            // The invariant culture makes "0.05" parse the same under any locale.
            AddLine(decimal.Parse(quantity, System.Globalization.CultureInfo.InvariantCulture));
            Exception e = Record.Exception(() => Run(new ValidateSalesOrder(), statuscode));
            // Record.Exception gives null when nothing throws, so e?.Message matches a null error.
            Assert.Equal(error == null ? null : "Stock Assitant Plugin: " + error, e?.Message);
        }

        [Fact]
        public void StockPluginUpdateTakesStockOutOnFulfilment()
        {
            AddLine(3m);
            Run(new StockPluginUpdate(), 100001);
            // A save that leaves the status alone must not take stock out again, so the totals
            // stay at 10 − 3 = 7 with one tracking row.
            Run(new StockPluginUpdate(), null);
            // The expected values 7.0 and 3.0 are doubles, so these pass only when the plug-in
            // writes the fields as double rather than the seeded decimal.
            Assert.Equal(7.0, Product()["new_stock"]);
            Assert.Equal(3.0, Product()["sm_totaloutward"]);
            Entity row = Assert.Single(Tracking());
            Assert.Equal("Order Fulfill - ORD-7", row["sm_description"]);
            Assert.Equal(orderTypeId, ((EntityReference)row["sm_typecode"]).Id);
            // The user id is stored as a string, not as a reference.
            Assert.Equal(userId.ToString(), row["sm_userid"]);
        }

        [Fact]
        public void StockPluginUpdatePutsStockBackOnCancellationOfAFulfilledOrder()
        {
            AddLine(3m);
            Run(new StockPluginUpdate(), 100001);
            Run(new StockPluginUpdate(), 4);
            Run(new StockPluginUpdate(), null);
            // Fulfilment takes out 3 and cancellation puts 3 back: 10 − 3 + 3 = 10.
            Assert.Equal(10.0, Product()["new_stock"]);
            Assert.Equal(3.0, Product()["sm_totalinward"]);
            Assert.Contains(Tracking(), row => (string)row["sm_description"] == "Order Cancel - ORD-7");
        }

        [Fact]
        public void StockPluginUpdateChangesNothingOnCancellationWithoutTracking()
        {
            AddLine(3m);
            Run(new StockPluginUpdate(), 4);
            // 10m is the seeded decimal, which is still in place because the plug-in never rewrote
            // the field.
            Assert.Equal(10m, Product()["new_stock"]);
            Assert.Empty(Tracking());
        }
    }
}
