/*
 * Adjusts product stock when a sales order is saved, and logs each change as a stock tracking
 * record. Execute reads the order's status and the tracking records already stored for it, then
 * takes at most one of two paths. For status 100001 with no tracking yet, it subtracts each
 * stock-managed order line's quantity from the product's stock and adds it to total outward. For
 * status 4 with tracking but no cancel record, it adds the quantity back to stock and to total
 * inward. The tracking records written here are what later runs read to decide whether a path was
 * already taken, and every error is rethrown as InvalidPluginExecutionException.
 */
using System;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;



namespace Microsoft.Crm.Sdk.Samples
{
    /// <summary>
    /// Holds no fields, so all state lives in locals of one Execute call and in the records it
    /// reads and writes.
    /// </summary>
    public class StockPluginUpdate : IPlugin
    {
        /// <summary>
        /// Returns quietly when the input has no Target entity or the Target is not a sales order.
        /// Otherwise it does all its reads and writes through an organization service created for
        /// the context's user.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Obtain the tracing service
            ITracingService tracingService =
            (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Obtain the execution context from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));
            // The InputParameters collection contains all the data passed in the message request.
            if (context.InputParameters.Contains("Target") &&
            context.InputParameters["Target"] is Entity)
            {
                // Obtain the target entity from the input parameters.
                Entity entity = (Entity)context.InputParameters["Target"];

                // Verify that the target entity represents a sales order.
                // If not, this plug-in was not registered correctly.

                if (entity.LogicalName != "salesorder") return;

                // Any exception thrown from here on, including a missing attribute on an indexer
                // lookup or a failed conversion, reaches one of the two catch blocks below.
                try
                {


                    IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // Every Retrieve, RetrieveMultiple, Update, Create and WhoAmI call below runs
                    // as the user this service is created for, context.UserId.
                    IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                       
                        // Tracks tracking-record state for this order: 0 means none exist, 1 means
                        // some exist but none is a cancel record, 2 means a cancel record exists.
                        // The value only ever rises from 0 to 1 to 2, because the checks run in
                        // that order.
                        int QueryResultsCountCheck = 0;
                        // Nothing happens if the Target does not carry salesorderid, because both
                        // paths need the order id.
                        if (entity.Attributes.Contains("salesorderid"))
                        {
                            // The Guid is rebuilt from the attribute's string form. The attribute
                            // must therefore print as a GUID, or the constructor throws and the
                            // general catch wraps the error.
                            Guid salesOrderId = new Guid(entity.Attributes["salesorderid"].ToString());
                            // The string form is used as the sm_orderid value. Records created
                            // below store the same string, which lets the tracking query match
                            // them on later runs.
                            string salesorder = entity.Attributes["salesorderid"].ToString();

                            // Status and order number are read from the stored order rather than
                            // from the Target, so they are available even when the update did not
                            // send them.
                            Entity sorder = service.Retrieve("salesorder", salesOrderId, new ColumnSet("statuscode","ordernumber"));

                            // The cast assumes statuscode is present as an option set value. The
                            // two paths below compare it only with 100001 and 4.
                            int salesOrderStatus = ((OptionSetValue)(sorder.Attributes["statuscode"])).Value;
                            // Finds all tracking records written for this order by either path,
                            // matched as a string equal to sm_orderid.
                            QueryExpression query = new QueryExpression();
                            query.EntityName = "sm_stocktracking";
                            query.ColumnSet = new ColumnSet("sm_orderid", "sm_description");
                            query.Criteria = new FilterExpression();
                            query.Criteria.Conditions.Add(new ConditionExpression
                            {
                                AttributeName = "sm_orderid",
                                Operator = ConditionOperator.Equal,
                                Values = { salesorder }
                            }
                            );
                            DataCollection<Entity> trackingRecords = service.RetrieveMultiple(query).Entities;
                            if (trackingRecords.Count > 0)
                            {
                                QueryResultsCountCheck = 1;
                            }
                            // An "Order Cancel" record means the stock was already put back, so
                            // the cancel branch does not run again.
                            if (trackingRecords.Any(record => record.GetAttributeValue<string>("sm_description")?.StartsWith("Order Cancel - ") == true))
                            {
                                // Once a cancel record exists, neither branch below can match:
                                // fulfil needs 0 and cancel needs 1.
                                QueryResultsCountCheck = 2;
                            }
                            // Only a statuscode of 100001 takes the fulfil path, and only once: an
                            // order that already has tracking records has had its stock taken out.
                            if (salesOrderStatus == 100001 && QueryResultsCountCheck == 0)
                            {
                                
                                    // Loads the order's lines that reference a product; lines with
                                    // no product are filtered out by the NotNull condition.
                                    query = new QueryExpression();
                                    query.EntityName = "salesorderdetail";
                                    query.ColumnSet = new ColumnSet("productid", "quantity");
                                    query.Criteria = new FilterExpression();
                                    query.Criteria.FilterOperator = LogicalOperator.And;
                                    query.Criteria.Conditions.Add(new ConditionExpression
                                    {
                                        AttributeName = "salesorderid",
                                        Operator = ConditionOperator.Equal,
                                        Values = { salesOrderId }
                                    });
                                    //creating filter for productid attribute
                                    query.Criteria.Conditions.Add(new ConditionExpression
                                    {
                                        AttributeName = "productid",
                                        Operator = ConditionOperator.NotNull,
                                    });


                                    // Each line is handled on its own, so an order with two lines
                                    // for one product adjusts that product twice and writes two
                                    // tracking records. If no line is stock-managed, no record is
                                    // written, and a later save with status 100001 runs this path
                                    // again.
                                    DataCollection<Entity> salesorderdetailCol = service.RetrieveMultiple(query).Entities;
                                    if (salesorderdetailCol.Count > 0)
                                    {
                                        foreach (Entity sd in salesorderdetailCol)
                                        {
                                           
                                            Guid productId = ((EntityReference)sd.Attributes["productid"]).Id;
                                            // Only sm_managestock, new_stock and sm_totaloutward
                                            // are requested, so the Update below writes only these
                                            // columns back.
                                            Entity product = service.Retrieve("product", productId, new ColumnSet("sm_managestock", "new_stock", "sm_totaloutward"));

                                            if (product.Attributes.Contains("sm_managestock"))
                                            {
                                                string managestock = product.Attributes["sm_managestock"].ToString();
                                                // Compares the attribute's string form with "True",
                                                // which is how a true boolean prints in .NET. A
                                                // false or absent value skips the line.
                                                if (managestock == "True")
                                                {
                                                    object qty = sd.Attributes["quantity"];
                                                    // Skips zero quantities and any quantity whose text
                                                    // contains a minus sign, so only positive quantities
                                                    // change stock.
                                                    if (qty.ToString().Contains("-") || (Convert.ToDouble(qty) == 0))
                                                    {
                                                    }
                                                    else
                                                    {
                                                        object stkQty = product.Attributes["new_stock"];

                                                        // Example: new_stock 10 and quantity 3 give 7. The
                                                        // result is not checked against zero, so stock can
                                                        // go negative. new_stock must be present, or the
                                                        // indexer throws.
                                                        double newStockVal = Convert.ToDouble(stkQty) - Convert.ToDouble(qty);


                                                        // Example: sm_totaloutward 5 plus quantity 3 gives
                                                        // 8. When the product has no value yet, the total
                                                        // starts from 0.0, so the first fulfilment sets it
                                                        // to the line quantity.
                                                        if (product.Attributes.Contains("sm_totaloutward"))
                                                        {
                                                            object totalOut = product.Attributes["sm_totaloutward"];
                                                            double outVal = Convert.ToDouble(totalOut) + Convert.ToDouble(qty);
                                                            product["sm_totaloutward"] = outVal;
                                                        }
                                                        else
                                                        {
                                                            double totalOut = 0.0;
                                                            double outVal = totalOut + Convert.ToDouble(qty);
                                                            product["sm_totaloutward"] = outVal;
                                                        }
                                                        product["new_stock"] = newStockVal;
                                                        // Stock is updated before the tracking record is
                                                        // created. If a later step throws, the exception
                                                        // goes back to the platform as
                                                        // InvalidPluginExecutionException.
                                                        service.Update(product);


                                                        Entity stockTrackingRecord = new Entity("sm_stocktracking"); // Creating new instance for Stocktracking
                                                        stockTrackingRecord["sm_productid"] = productId.ToString();
                                                        stockTrackingRecord["sm_orderid"] = entity.Attributes["salesorderid"].ToString();
                                                        // Quantity is parsed from its text form into a
                                                        // decimal. This differs from the cancel path, which
                                                        // stores the raw object.
                                                        stockTrackingRecord["sm_quantity"] = Convert.ToDecimal(qty.ToString());

                                                            string transtypecode = "code-order";

                                                            // The transfer type is looked up by its code once
                                                            // per order line, inside the loop.
                                                            query = new QueryExpression();  //Querying transfer type to find out its id by code.
                                                            query.EntityName = "sm_transfertype";
                                                            query.ColumnSet = new ColumnSet("sm_transfertypeid");
                                                            query.Criteria = new FilterExpression();
                                                            query.Criteria.Conditions.Add(new ConditionExpression
                                                            {
                                                                AttributeName = "sm_code",
                                                                Operator = ConditionOperator.Equal,
                                                                Values = { transtypecode }
                                                            }
                                                            );


                                                            DataCollection<Entity> transtypeCol = service.RetrieveMultiple(query).Entities;
                                                            if (transtypeCol.Count > 0)
                                                            {
                                                                // If several transfer types share the code, each
                                                                // overwrites sm_typecode and the last one returned
                                                                // wins. If none match, the record is created without
                                                                // sm_typecode.
                                                                foreach (Entity transtype in transtypeCol)
                                                                {
                                                                    Guid transid = new Guid(transtype.Attributes["sm_transfertypeid"].ToString());
                                                                    stockTrackingRecord["sm_typecode"] = new EntityReference("sm_transfertype", transid);
                                                                }
                                                            }
                                                            else { }
                                                        
                                                        // Stores today's date with no time part, taken from
                                                        // the clock of the machine running the plug-in.
                                                        stockTrackingRecord["sm_createdate"] = DateTime.Today;

                                                        WhoAmIRequest systemUserRequest = new WhoAmIRequest();
                                                        // WhoAmI reports the user the service was created
                                                        // for, so this records the context user as the one
                                                        // who moved the stock.
                                                        WhoAmIResponse systemUserResponse = (WhoAmIResponse)service.Execute(systemUserRequest);
                                                        Guid _userId = systemUserResponse.UserId;
                                                        //store the current user on the stock tracking record
                                                        stockTrackingRecord["sm_userid"] = _userId.ToString();
                                                        // The "Order Fulfill - " prefix only labels the
                                                        // record. The duplicate checks above count any
                                                        // tracking record, not just this prefix.
                                                        stockTrackingRecord["sm_description"] = "Order Fulfill - " + sorder.Attributes["ordernumber"].ToString();
                                                        stockTrackingRecord["sm_fulfilledorderid"] = sorder.Attributes["ordernumber"].ToString();
                                                        service.Create(stockTrackingRecord);
                                                    }

                                                }

                                            }


                                        }
                                    }

                                
                            }
                            else if (QueryResultsCountCheck == 1 && salesOrderStatus == 4)
                            {
                               
                                    // Uses the same line query as the fulfil path. Lines deleted
                                    // or changed after fulfilment are therefore reversed as they
                                    // stand now, not as they were when stock was taken out.
                                    query = new QueryExpression();
                                    query.EntityName = "salesorderdetail";
                                    query.ColumnSet = new ColumnSet("productid", "quantity");
                                    query.Criteria = new FilterExpression();
                                    query.Criteria.FilterOperator = LogicalOperator.And;
                                    query.Criteria.Conditions.Add(new ConditionExpression
                                    {
                                        AttributeName = "salesorderid",
                                        Operator = ConditionOperator.Equal,
                                        Values = { salesOrderId }
                                    });
                                    //creating filter for productid attribute
                                    query.Criteria.Conditions.Add(new ConditionExpression
                                    {
                                        AttributeName = "productid",
                                        Operator = ConditionOperator.NotNull,
                                    });


                                    DataCollection<Entity> salesorderdetailCol = service.RetrieveMultiple(query).Entities;
                                    if (salesorderdetailCol.Count > 0)
                                    {
                                        foreach (Entity sd in salesorderdetailCol)
                                        {
                                           
                                            Guid productId = ((EntityReference)sd.Attributes["productid"]).Id;
                                            // Requests sm_totalinward instead of sm_totaloutward,
                                            // so total outward stays as it is and the reversal
                                            // shows up only in inward totals.
                                            Entity product = service.Retrieve("product", productId, new ColumnSet("sm_managestock", "new_stock", "sm_totalinward"));

                                            if (product.Attributes.Contains("sm_managestock"))
                                            {
                                                string managestock = product.Attributes["sm_managestock"].ToString();
                                                if (managestock == "True")
                                                {
                                                    object qty = sd.Attributes["quantity"];
                                                    if (qty.ToString().Contains("-") || (Convert.ToDouble(qty) == 0))
                                                    {
                                                    }
                                                    else
                                                    {
                                                        object stkQty = product.Attributes["new_stock"];

                                                        // Example: new_stock 7 and quantity 3 give 10,
                                                        // undoing the fulfil subtraction for an unchanged
                                                        // line.
                                                        double newStockVal = Convert.ToDouble(stkQty) + Convert.ToDouble(qty);
                                                        if (product.Attributes.Contains("sm_totalinward"))
                                                        {
                                                            object totalIn = product.Attributes["sm_totalinward"];
                                                            double inVal = Convert.ToDouble(totalIn) + Convert.ToDouble(qty);
                                                            product["sm_totalinward"] = inVal;
                                                        }
                                                        else
                                                        {
                                                            // When the product has no inward total yet, the line
                                                            // quantity becomes the first value.
                                                            product["sm_totalinward"] = Convert.ToDouble(qty);
                                                        }
                                                        product["new_stock"] = newStockVal;

                                                        service.Update(product);



                                                        Entity stockTrackingRecord = new Entity("sm_stocktracking"); // Creating new instance for Stocktracking
                                                        stockTrackingRecord["sm_productid"] = productId.ToString();
                                                        stockTrackingRecord["sm_orderid"] = entity.Attributes["salesorderid"].ToString();
                                                        // Stores the quantity object as read from the order
                                                        // line, with no conversion to decimal.
                                                        stockTrackingRecord["sm_quantity"] = qty;

                                                        // The code is used exactly as written. If no
                                                        // transfer type has this code, the loop below sets
                                                        // nothing and the record has no sm_typecode.
                                                        string transtypecode = "code-ordercancle";

                                                        query = new QueryExpression();  //Querying transfer type to find out its id by code.
                                                        query.EntityName = "sm_transfertype";
                                                        query.ColumnSet = new ColumnSet("sm_transfertypeid");
                                                        query.Criteria = new FilterExpression();
                                                        query.Criteria.Conditions.Add(new ConditionExpression
                                                        {
                                                            AttributeName = "sm_code",
                                                            Operator = ConditionOperator.Equal,
                                                            Values = { transtypecode }
                                                        }
                                                        );




                                                        DataCollection<Entity> transtypeCol = service.RetrieveMultiple(query).Entities;

                                                        // Unlike the fulfil path, there is no count check
                                                        // here. An empty result simply skips the loop, and
                                                        // with several matches the last one wins.
                                                        foreach (Entity transtype in transtypeCol)
                                                        {
                                                            Guid transid = new Guid(transtype.Attributes["sm_transfertypeid"].ToString());
                                                            stockTrackingRecord["sm_typecode"] = new EntityReference("sm_transfertype", transid);
                                                        }

                                                        stockTrackingRecord["sm_createdate"] = DateTime.Today;

                                                        WhoAmIRequest systemUserRequest = new WhoAmIRequest();
                                                        WhoAmIResponse systemUserResponse = (WhoAmIResponse)service.Execute(systemUserRequest);
                                                        Guid _userId = systemUserResponse.UserId;
                                                        //store the current user on the stock tracking record
                                                        stockTrackingRecord["sm_userid"] = _userId.ToString();
                                                        // This prefix is what the cancel check above looks
                                                        // for. Changing it would let the cancel path run
                                                        // again on every later save with status 4.
                                                        stockTrackingRecord["sm_description"] = "Order Cancel - " + sorder.Attributes["ordernumber"].ToString();
                                                        stockTrackingRecord["sm_fulfilledorderid"] = sorder.Attributes["ordernumber"].ToString(); 

                                                        service.Create(stockTrackingRecord);
                                                    }
                                                }

                                            }


                                        }
                                    }
                            }


                       }



                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    // Service faults are wrapped without being traced; the original fault stays
                    // available as the inner exception.
                    throw new InvalidPluginExecutionException("An error occurred in plug-in.", ex);

                }

                catch (Exception ex)
                {
                    // Every other exception is written to the trace log in full, then rethrown
                    // with its message so the platform reports the plug-in as failed.
                    tracingService.Trace("InventoryManagerPlugin: {0}", ex.ToString());
                    throw new InvalidPluginExecutionException(string.Format("Handling custom exception : {0}", ex.Message), ex);
                }
            }
        }

    }
}
