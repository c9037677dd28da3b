using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel;
namespace Microsoft.Crm.Sdk.Samples
{
    public class ValidateSalesOrder : IPlugin
    {
        /// <summary>
        /// Checks a salesorder target only when its status is 100001 or 100002. Every rejection is
        /// thrown as InvalidPluginExecutionException, which blocks the save.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            //Obtain the tracing service
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Obtain the execution context from the service provider.  
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));


            // The InputParameters collection contains all the data passed in the message request.  
            if (context.InputParameters.Contains("Target") &&
                context.InputParameters["Target"] is Entity)
            {
                // Obtain the target entity from the input parameters.  
                Entity entity = (Entity)context.InputParameters["Target"];

                // Verify that the entity represents a sales order.  
                if (entity.LogicalName != "salesorder")
                    return;

                try
                {

                    IOrganizationServiceFactory serviceFactory =
                            (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // The service runs as the calling user, so these queries return only what that
                    // user can read.
                    IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                    Boolean isActive = false;

                    QueryExpression query = new QueryExpression();
                    query.EntityName = "new_briritiafreedata";
                    query.ColumnSet = new ColumnSet(new String[] { "new_product", "new_isactive" });
                    query.Criteria.Conditions.Add(new ConditionExpression("new_product", ConditionOperator.Equal, "dynamiccrm-stock-assistant"));
                    query.Criteria.Conditions.Add(new ConditionExpression("new_isactive", ConditionOperator.Equal, true));

                    DataCollection<Entity> licenseEntities = service.RetrieveMultiple(query).Entities;

                    if (licenseEntities.Count > 0)
                    {
                        isActive = true;
                    }
                    else
                    {
                        // Reaching the status checks requires at least one active record for this
                        // product name. This throw ensures that, so isActive is always true below.
                        throw new InvalidPluginExecutionException("Please activate plugin.");
                    }



                    if (isActive)
                    {
                        // Without salesorderid in the target, nothing is checked and the save goes
                        // ahead.
                        if (entity.Attributes.Contains("salesorderid"))
                        {
                            Guid salesOrderId = new Guid(entity.Attributes["salesorderid"].ToString());
                            // A target without statuscode is a save that leaves the status as it
                            // is, so it gets 0 and no check below.
                            int salesOrderStatus = entity.Attributes.Contains("statuscode") ? ((OptionSetValue)entity.Attributes["statuscode"]).Value : 0;
                            
                            // Fulfilled
                            if (salesOrderStatus == 100001 || salesOrderStatus == 100002)
                            {
                                query = new QueryExpression();
                                query.EntityName = "salesorderdetail";
                                query.ColumnSet = new ColumnSet(new String[] { "productid", "quantity" });
                                query.Criteria = new FilterExpression
                                {
                                    FilterOperator = LogicalOperator.And,
                                    Conditions =
                                    {
                                        new ConditionExpression
                                        {
                                            AttributeName = "salesorderid",
                                            Operator = ConditionOperator.Equal,
                                            Values = { salesOrderId}
                                            
                                        },
                                        new ConditionExpression
                                        {
                                            AttributeName = "productid",
                                            Operator = ConditionOperator.NotNull,
                                        }

                                    }
                                };


                                DataCollection<Entity> salesOrderDetailEntities = service.RetrieveMultiple(query).Entities;

                                // An order with no product lines passes without any checks.
                                if (salesOrderDetailEntities.Count > 0)
                                {
                                    // 0 means every line passed, 1 means not enough stock and 2
                                    // means a bad quantity. Each failure breaks the loop, so only
                                    // the first failing line decides the message.
                                    int error = 0;
                                    foreach (Entity entityItem in salesOrderDetailEntities)
                                    {
                                        // The NotNull condition on productid ensures the attribute
                                        // is present for each returned line.
                                        Guid productId = ((EntityReference)entityItem.Attributes["productid"]).Id;
                                        double _quantity = 0;
                                        if (entityItem.Attributes.Contains("quantity"))
                                        {
                                            _quantity = Convert.ToDouble(entityItem.Attributes["quantity"]);
                                        }

                                        // A missing quantity stays 0 and fails here, as does any
                                        // value below 0.1. For example, 0.05 fails and 0.1 passes.
                                        // The loop stops at the first failing line, so later lines
                                        // are not checked.
                                        if (_quantity < 0.1)
                                        {
                                            error = 2;
                                            break;
                                        }

                                        
                                        // One Retrieve call is made per order line.
                                        Entity product = service.Retrieve("product", productId, new ColumnSet(new String[] { "sm_managestock", "new_stock", "sm_totaloutward" }));
                                        if (product.Attributes.Contains("sm_managestock"))
                                        {
                                            string managestock = product.Attributes["sm_managestock"].ToString();
                                            // The attribute is compared as text. A boolean's
                                            // ToString gives "True", so only a true value enables
                                            // the stock checks. Products without the attribute
                                            // skip them.
                                            if (managestock == "True")
                                            {
                                                double _stock = 0;
                                                if (product.Attributes.Contains("new_stock"))
                                                {
                                                    _stock = Convert.ToDouble(product.Attributes["new_stock"]);
                                                }

                                                // Stock below 0.1, including a missing new_stock,
                                                // blocks the order whatever the quantity.
                                                if (_stock < 0.1)
                                                {
                                                    error = 1;
                                                    break;
                                                }

                                                // Each line is compared with the product's stock on
                                                // its own, and quantities are never summed across
                                                // lines. For example, stock 5 with quantity 7 gives
                                                // -2 and blocks the order, while stock 5 with
                                                // quantity 5 gives 0 and passes.
                                                if ((_stock - _quantity) < 0)
                                                {
                                                    error = 1;
                                                    break;
                                                }

                                            }
                                        }


                                    }

                                    if (error == 1)
                                    {
                                        throw new InvalidPluginExecutionException("There is not sufficient stock to fulfill order.");
                                    }

                                    if (error == 2)
                                    {
                                        throw new InvalidPluginExecutionException("Please enter appropriate quantity in order.");
                                    }
                                }
                            }

                            // Cancelled
                            else if (salesOrderStatus == 4)
                            {
                            }
                        }
                    }//if active
                }
                catch (FaultException<OrganizationServiceFault> e)
                {
                    // Organization service faults are wrapped with the original fault kept as the
                    // inner exception.
                    throw new InvalidPluginExecutionException("An error occurred in plug-in.", e);
                }

                catch (Exception ex)
                {
                    // This also catches the InvalidPluginExecutionException thrown above and
                    // throws a new one. The user sees "Stock Assitant Plugin: " followed by the
                    // original message.
                    throw new InvalidPluginExecutionException(string.Format("Stock Assitant Plugin: {0}", ex.Message));
                }

                return;


            }
        }
        /// <summary>
        /// The result is Base64 text. DecryptString reverses it only when the key, IV and mode are
        /// the same.
        /// </summary>
        public string EncryptString(string plainText)
        {
            //Create Access Key
            string key = "ENCRYPTION_KEY_PLACEHOLDER";

            // Instantiate a new Aes object to perform string symmetric encryption
            Aes aes = Aes.Create();

            //Set key
            SHA256 mySHA256 = SHA256.Create();
            // SHA-256 of the key text always yields 32 bytes, so the AES key is 256 bits.
            byte[] aesKey = mySHA256.ComputeHash(Encoding.ASCII.GetBytes(key));

            //Set a 256 bit key
            aes.Mode = CipherMode.CBC;
            aes.Key = aesKey;
            //Set Initialization Vector
            byte[] AES_IV = new byte[16];
            // The IV is 16 zero bytes. DecryptString sets the same value, and the two must match
            // for decryption to work.
            aes.IV = AES_IV;

            // Instantiate a new MemoryStream object to contain the encrypted bytes
            MemoryStream memoryStream = new MemoryStream();

            // Instantiate a new encryptor from our Aes object
            ICryptoTransform aesEncryptor = aes.CreateEncryptor();

            // Instantiate a new CryptoStream object to process the data and write it to the memory stream
            CryptoStream cryptoStream = new CryptoStream(memoryStream, aesEncryptor, CryptoStreamMode.Write);

            // Convert the plainText string into a byte array
            byte[] plainBytes = System.Text.Encoding.ASCII.GetBytes(plainText);

            // Encrypt the input plaintext string
            cryptoStream.Write(plainBytes, 0, plainBytes.Length);

            // Complete the encryption process
            cryptoStream.FlushFinalBlock();

            // Convert the encrypted data from a MemoryStream to a byte array
            byte[] cipherBytes = memoryStream.ToArray();

            // Close both the MemoryStream and the CryptoStream
            memoryStream.Close();
            // The plaintext is read as ASCII before encryption, so any non-ASCII character becomes
            // '?' and does not survive a round trip.
            cryptoStream.Close();

            // Convert the encrypted byte array to a base64 encoded string
            string cipherText = Convert.ToBase64String(cipherBytes, 0, cipherBytes.Length);

            // Return the encrypted data as a string
            return cipherText;
        }

        public string DecryptString(string cipherText)
        {
            //Create Access Key
            string key = "ENCRYPTION_KEY_PLACEHOLDER";

            // Convert the ciphertext string into a byte array
            // Invalid Base64 throws FormatException here, before any stream exists whose closing
            // could hide it.
            byte[] cipherBytes = Convert.FromBase64String(cipherText);

            // Instantiate a new Aes object to perform string symmetric encryption
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            SHA256 mySHA256 = SHA256.Create();
            byte[] aesKey = mySHA256.ComputeHash(Encoding.ASCII.GetBytes(key));
            aes.Key = aesKey;
            byte[] AES_IV = new byte[16];
            aes.IV = AES_IV;

            // Instantiate a new MemoryStream object to contain the encrypted bytes
            MemoryStream memoryStream = new MemoryStream();

            // Instantiate a new decryptor from our Aes object
            ICryptoTransform aesDecryptor = aes.CreateDecryptor();

            // Instantiate a new CryptoStream object to process the data and write it to the 
            // memory stream
            CryptoStream cryptoStream = new CryptoStream(memoryStream, aesDecryptor, CryptoStreamMode.Write);

            // Will contain decrypted plaintext
            string plainText = String.Empty;

            // A wrong key or altered data makes FlushFinalBlock throw. The streams are closed in
            // the finally block and the exception propagates to the caller.
            try
            {
                // Decrypt the input ciphertext string
                cryptoStream.Write(cipherBytes, 0, cipherBytes.Length);

                // Complete the decryption process
                cryptoStream.FlushFinalBlock();

                // Convert the decrypted data from a MemoryStream to a byte array
                byte[] plainBytes = memoryStream.ToArray();

                // Convert the decrypted byte array to string
                plainText = System.Text.Encoding.ASCII.GetString(plainBytes, 0, plainBytes.Length);
            }
            finally
            {
                //Close both the MemoryStream and the CryptoStream
                memoryStream.Close();
                cryptoStream.Close();
            }

            // Return the decrypted data as a string

            return plainText;
        }

    }

    /// <summary>
    /// This is a plain data holder. ValidateSalesOrder never uses it.
    /// </summary>
    public class JSONLicense
    {
        public string LicenseKey { get; set; }
        public string SKU { get; set; }
        public string Domain { get; set; }
        public bool IsTrial { get; set; }
        public bool IsActive { get; set; }
        public string ExpiryDate { get; set; }
    }
}
