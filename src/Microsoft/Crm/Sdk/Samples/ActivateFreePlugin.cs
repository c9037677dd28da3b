/*
 * Handles a CRM request whose Target is a reference to a new_briritiafreeuserdata record. It reads
 * that user record, sends its fields to a licensing web service over a WCF channel, and parses the
 * JSON reply into FreePluginCall. On success it updates or creates the new_briritiafreedata row
 * for the product. It reports the outcome through the UserResponse output parameter as
 * "success,message". The service address is a field that the two-argument constructor can replace
 * with the step's unsecure configuration.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.ServiceModel;

namespace Microsoft.Crm.Sdk.Samples
{
    public class ActivateFreePlugin : IPlugin
    {
        /// <summary>
        /// Default service address, kept whenever the step supplies no unsecure configuration.
        /// </summary>
        private string licenseServiceAddress = "https://license.example/DCRMFreePluginLicense.svc";

        /// <summary>
        /// Leaves the default service address in place.
        /// </summary>
        public ActivateFreePlugin()
        {
        }

        // The CRM platform hands a step's unsecure configuration to this constructor: when it is
        // not empty, it is the licensing service's address.
        public ActivateFreePlugin(string unsecureConfig, string secureConfig)
        {
            if (!string.IsNullOrEmpty(unsecureConfig))
            {
                licenseServiceAddress = unsecureConfig;
            }
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            // Holds the new_section value, which is sent in the sku position of generateotp and
            // used to match new_product on the license row.
            string section = "";
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // Any other kind of Target makes the plugin return without writing UserResponse.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is EntityReference)
            {
                EntityReference entity = (EntityReference)context.InputParameters["Target"];
                try
                {
                    IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // Runs as the calling user (context.UserId), so every read, create and update
                    // here follows that user's privileges.
                    IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
                    Guid entityId = entity.Id;
                    // These defaults stay as empty strings for any column the user record lacks,
                    // and are sent to the service that way.
                    string firstname = "";
                    string lastname = "";
                    string email = "";
                    string domain = "";
                    string otp = "";
                    string action = "";
                    // Filters on the record's own primary key, so at most one row can match.
                    QueryExpression query = new QueryExpression
                    {
                        Distinct = false,
                        EntityName = "new_briritiafreeuserdata",
                        ColumnSet = new ColumnSet("new_firstname", "new_lastname", "new_email", "new_domain", "new_section", "new_otp", "new_action"),
                        Criteria =
                        {
                            Conditions = 
                            { 
                                new ConditionExpression("new_briritiafreeuserdataid", ConditionOperator.Equal, entityId) 
                            }
                        }
                    };
                    DataCollection<Entity> collection = service.RetrieveMultiple(query).Entities;
                    // When the user record is not found, nothing is sent and no UserResponse is
                    // set.
                    if (collection.Count > 0)
                    {
                        ChannelFactory<DCRMFreePluginLicenseIService> channelFactory = null;
                        DCRMFreePluginLicenseIService licenseService = null;
                        try
                        {
                            // Each value is copied only if the column is present in the retrieved
                            // attributes; a retrieved entity leaves out columns that have no
                            // value.
                            if (collection[0].Attributes.Contains("new_firstname"))
                            {
                                firstname = collection[0].Attributes["new_firstname"].ToString();
                            }
                            if (collection[0].Attributes.Contains("new_lastname"))
                            {
                                lastname = collection[0].Attributes["new_lastname"].ToString();
                            }
                            if (collection[0].Attributes.Contains("new_email"))
                            {
                                email = collection[0].Attributes["new_email"].ToString();
                            }
                            if (collection[0].Attributes.Contains("new_domain"))
                            {
                                domain = collection[0].Attributes["new_domain"].ToString();
                            }
                            if (collection[0].Attributes.Contains("new_section"))
                            {
                                section = collection[0].Attributes["new_section"].ToString();
                            }
                            if (collection[0].Attributes.Contains("new_otp"))
                            {
                                otp = collection[0].Attributes["new_otp"].ToString();
                            }
                            if (collection[0].Attributes.Contains("new_action"))
                            {
                                action = collection[0].Attributes["new_action"].ToString();
                            }

                            // The binding is built in code: HTTPS transport with keep-alive turned
                            // off, so calls do not reuse a persistent connection.
                            EndpointAddress endpointAddress = new EndpointAddress(licenseServiceAddress);
                            System.ServiceModel.Channels.HttpsTransportBindingElement transportElement = new System.ServiceModel.Channels.HttpsTransportBindingElement();
                            transportElement.KeepAliveEnabled = false;
                            var binding = new System.ServiceModel.Channels.CustomBinding(transportElement);
                            channelFactory = new ChannelFactory<DCRMFreePluginLicenseIService>(binding, endpointAddress);
                            licenseService = channelFactory.CreateChannel();
                            // The service answers with a JSON string that is parsed below; a call
                            // failure jumps to the catch that reports "False,<message>".
                            string jsonString = licenseService.generateotp(firstname, lastname, email, section, domain, action, otp);

                            // The type has no data contract attributes, so the serializer maps
                            // JSON keys to public property names as spelled, such as issuccess and
                            // resultmessage.
                            var serializer = new DataContractJsonSerializer(typeof(FreePluginCall));
                            MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(jsonString));
                            var data = (FreePluginCall)serializer.ReadObject(stream);
                            // Only a successful reply changes the local license data; a failed
                            // reply still reports its message below.
                            if (data.issuccess == true)
                            {
                                // Looks for an existing license row whose new_product equals the
                                // section sent to the service.
                                query = new QueryExpression
                                {
                                    EntityName = "new_briritiafreedata",
                                    ColumnSet = new ColumnSet("new_product", "new_otp", "new_isactive"),
                                    Criteria =
                                    {
                                        Conditions = 
                                        { 
                                            new ConditionExpression("new_product", ConditionOperator.Equal, section) 
                                        }
                                    }
                                };
                                DataCollection<Entity> licensedata = service.RetrieveMultiple(query).Entities;
                                if (licensedata.Count > 0)
                                {
                                    // Only the first matching row is used; it is read again by id
                                    // before its fields are overwritten with the service's product
                                    // and otp.
                                    Guid briritiafreedataId = new Guid(licensedata[0].Attributes["new_briritiafreedataid"].ToString());
                                    Entity briritiafreedata = service.Retrieve("new_briritiafreedata", briritiafreedataId, new ColumnSet("new_product", "new_otp", "new_isactive"));
                                    briritiafreedata["new_product"] = data.product;
                                    briritiafreedata["new_otp"] = data.otp;
                                    // Only the exact, case-sensitive action "register" marks the
                                    // row active; any other value, including an empty one, marks
                                    // it inactive.
                                    if (action == "register")
                                    {
                                        briritiafreedata["new_isactive"] = true;
                                    }
                                    else
                                    {
                                        briritiafreedata["new_isactive"] = false;
                                    }
                                    service.Update(briritiafreedata);
                                }
                                else
                                {
                                    // With no row for this product, a new one is created with the
                                    // same values and active flag.
                                    Entity briritiafreedata = new Entity("new_briritiafreedata");
                                    briritiafreedata["new_product"] = data.product;
                                    briritiafreedata["new_otp"] = data.otp;
                                    if (action == "register")
                                    {
                                        briritiafreedata["new_isactive"] = true;
                                    }
                                    else
                                    {
                                        briritiafreedata["new_isactive"] = false;
                                    }
                                    service.Create(briritiafreedata);
                                }
                            }

                            // The bool is turned into text by concatenation, so a reply with
                            // issuccess true and resultmessage "Done" gives "True,Done".
                            context.OutputParameters["UserResponse"] = data.issuccess + "," + data.resultmessage;
                        }
                        catch (Exception e)
                        {
                            // Abort ends the channel at once instead of closing it gracefully,
                            // then the error is reported as "False,<message>".
                            channelFactory.Abort();
                            context.OutputParameters["UserResponse"] = "" + false + "," + e.Message;
                        }
                        finally
                        {
                            // Runs on both the success path and the error path.
                            channelFactory.Close();
                        }
                    }
                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    // Catches organization service faults from the steps outside the inner try,
                    // such as the user-record query, and reports them in the same
                    // "False,<message>" form.
                    context.OutputParameters["UserResponse"] = "" + false + "," + ex.Message;
                }
            }
        }
    }
    /// <summary>
    /// Shape of the JSON reply from generateotp; this plugin reads only product, otp, issuccess and
    /// resultmessage.
    /// </summary>
    public class FreePluginCall
    {
        public string action { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string website { get; set; }
        public string product { get; set; }
        public string email { get; set; }
        public string otp { get; set; }
        /// <summary>
        /// A reply that leaves out this key deserializes as false, which skips the license update.
        /// </summary>
        public bool issuccess { get; set; }
        public string resultcode { get; set; }
        public string resultmessage { get; set; }
    }
}
