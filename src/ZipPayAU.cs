/*
 * Exposes purchase, refund, status and void operations to COM callers. Input arrives as JSON or
 * plain strings, and results come back as status strings rather than exceptions. Each public
 * method copies its input into the instance fields, builds a request model and sends it through a
 * private HTTP helper. Those helpers read the key, the test flag, the order number and the
 * purchase id from the same fields. A local text file maps each purchase id to its invoice number
 * for later status lookups. Fields are reset in finally blocks, so calls on one instance must not
 * overlap.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using FendaRix.ZIPDTO;

namespace FendaRix
{
    /// <summary>
    /// ClassInterfaceType.None stops COM from generating a class interface, so COM clients reach
    /// these members only through the implemented interface. The fixed Guid gives the class a
    /// stable COM identity.
    /// </summary>
    [Guid("CE5F739C-219B-4F4D-A17B-26D84C336F98")]
    [ClassInterface(ClassInterfaceType.None)]
    public class ZipPayAU : IComZipPayInterface
    {
        #region Constants
        private const string _apiTestUrl = "https://merchantapi.sandbox.zipmoney.com.au/v1/";
        private const string _apiProdUrl = "https://merchantapi.zipmoney.com.au/v1/";
        private const string _createPurchaseRequestEndpoint = "purchaserequests";
        /// <summary>
        /// This ends with a slash because PollPurchaseRequest appends the purchase id directly,
        /// giving for example purchaserequests/42.
        /// </summary>
        private const string _pollPurchaseRequestEndpoint = "purchaserequests/";
        private const string _voidPurchaseRequestEndpoint = "purchaserequests/void";
        /// <summary>
        /// The {0} placeholder takes _orderNumber, so order 123 gives purchaserequests/123/refund.
        /// </summary>
        private const string _createRefundRequestEndpoint = "purchaserequests/{0}/refund";
        private const string _voidRefundRequestEndpoint = "purchaserequests/{0}/refund/void";
        private const string _partner = "Velvelio";
        private const string _dbFileName = "zipinfo.txt";
        /// <summary>
        /// This is the number of milliseconds between polls. Combined with the 60000 ms limit in
        /// CreatePurchaseRequest, it allows up to 13 polls.
        /// </summary>
        private const int _pollFrequency = 5000;
        #endregion Constants

        #region Fields
        /// <summary>
        /// Set from the create response, and PollPurchaseRequest uses it to build its URL. A value
        /// above zero also tells the catch blocks that there is a purchase to void.
        /// </summary>
        private int _purchaseId = 0;
        /// <summary>
        /// Chooses between the sandbox and production base URLs in every helper. Each public method
        /// overwrites it from its test argument.
        /// </summary>
        private bool _test = true; //set to false for live
        private string _apiKey = string.Empty;
        private string _storeCode = string.Empty;
        private string _customerCode = string.Empty;
        private string _staffCode = string.Empty;
        private string _orderNumber = string.Empty;
        private string _refundRef = string.Empty;
        private float _amount = 0;
        #endregion Fields

        #region Public Interface Methods
        /// <summary>
        /// Sends the purchase, then polls until the status leaves "pending" or the time limit
        /// passes. It returns "Transaction Approved :&lt;id&gt;" only when the final status,
        /// lower-cased, is "approved". Every other outcome, including a decline, comes back as an
        /// error string. If a purchase id had already been received, the purchase is first voided
        /// by its order number.
        /// </summary>
        public string CreatePurchaseRequest(string orderInfo, bool test = true)
        {
            try
            {
                OrderInfo order = new JavaScriptSerializer().Deserialize<OrderInfo>(orderInfo);
                _apiKey = order.ApiToken;
                _storeCode = order.StoreCode;
                _customerCode = order.CustomerCode;
                _staffCode = order.StaffCode;
                _orderNumber = order.OrderNumber;
                _test = test;

                // Each line item takes both its name and its description from the input
                // Description, and Code becomes the sku.
                OrderWrapper orderWrapper = new OrderWrapper()
                {
                    originator = new Originator()
                    {
                        locationId = _storeCode,
                        deviceRefCode = _storeCode,
                        staffActor = new StaffActor()
                        {
                            refCode = _staffCode
                        }

                    },
                    refCode = _orderNumber,
                    capture = "true",
                    requiresAck = "false",
                    metadata = new Metadata()
                    {
                        partner = _partner
                    },
                    accountIdentifier = new AccountIdentifier()
                    {
                        method = "token",
                        value = _customerCode
                    },
                    payAmount = float.Parse(order.PayAmount),
                    order = new Order()
                    {
                        totalAmount = order.TotalAmount,
                        shippingAmount = order.Freight,
                        taxAmount = order.Gst,
                        items = order.OrderLines.Select(l => new OrderLine()
                        {
                            name = l.Description,
                            description = l.Description,
                            amount = l.Rate,
                            quantity = l.Quantity,
                            sku = l.Code
                        }).ToList()
                    }
                };

                string jsonPurchaseRequest = new JavaScriptSerializer().Serialize(orderWrapper);
                string purchaseResponse = SendPurchaseRequestToAPI(jsonPurchaseRequest);

                ZipOrder zipOrderResponse = new JavaScriptSerializer().Deserialize<ZipOrder>(purchaseResponse);
                _purchaseId = zipOrderResponse.id;
                // The mapping is saved before polling, so GetPurchaseStatusWithInvoiceNumber can
                // find the invoice even if this call later times out or fails.
                SaveZipIdAgainstInvoiceNumber(_orderNumber, _purchaseId);
                int curTime = 0;
                // Any status other than pending stops the loop, not only approval. The time check
                // comes before each sleep, so curTime is checked at 0, 5000, … 60000 and ends at
                // 65000 after 13 polls. A null status throws here and is handled as a failure.
                while (zipOrderResponse.status.ToLower() == "pending" && curTime <= 60000)
                {
                    Thread.Sleep(_pollFrequency);
                    curTime += _pollFrequency;
                    // This depends on _purchaseId having been set from the create response above.
                    purchaseResponse = PollPurchaseRequest();
                    zipOrderResponse = new JavaScriptSerializer().Deserialize<ZipOrder>(purchaseResponse);
                }

                if (zipOrderResponse.status.ToLower() != "approved")
                {
                    throw new Exception("Customer did not approve the transaction");
                }

                return $"Transaction Approved :{zipOrderResponse.id}";
            }
            catch (Exception e)
            {
                if (_purchaseId > 0)
                {
                    // The catch runs before the finally block, so the fields still hold the store,
                    // staff and order values this void needs.
                    VoidOrder voidOrderRequest = new VoidOrder()
                    { 
                       originator = new Originator() { locationId = _storeCode, deviceRefCode = _storeCode, staffActor = new StaffActor() { refCode = _staffCode } },
                       refCode = _orderNumber
                    };

                    string voidJson = new JavaScriptSerializer().Serialize(voidOrderRequest);
                    // A failed void is ignored, so the caller still gets the error string rather
                    // than the void's exception.
                    try { VoidPurchaseRequest(voidJson); } catch (Exception) { }
                }

                return $"An error has occured when creating the purchase request : {e.Message}";
            }
            finally
            {
                // Runs after the return value has been formed, on both the success and the error
                // path.
                Clear();
            }
        }

        /// <summary>
        /// Posts a refund against the order number given as ZipOrderNumber and returns "Refund
        /// Approved" once the POST succeeds. The response body is not inspected, so any response
        /// that GetResponse does not treat as an error counts as approval. Failures, including an
        /// unparsable RefundAmount, come back as an error string.
        /// </summary>
        public string CreateRefundRequest(string jsonRefundInfo, bool test = true)
        {
            try
            {
                RefundInfo refundOrder = new JavaScriptSerializer().Deserialize<RefundInfo>(jsonRefundInfo);
                _apiKey = refundOrder.ApiToken;
                _storeCode = refundOrder.StoreCode;
                _staffCode = refundOrder.StaffCode;
                _orderNumber = refundOrder.ZipOrderNumber;
                _refundRef = refundOrder.RefundInvoiceNumber;
                // float.Parse follows the current culture's number format, so the decimal
                // separator in RefundAmount must match it.
                _amount = float.Parse(refundOrder.RefundAmount);
                _test = test;

                RefundWrapper refundOrderWrapper = new RefundWrapper()
                {
                    refCode = _refundRef,
                    refundAmount = _amount,
                    originator = new Originator()
                    {
                        locationId = _storeCode,
                        deviceRefCode = _storeCode,
                        staffActor = new StaffActor()
                        {
                            refCode = _staffCode
                        }
                    }
                };

                string jsonRefundRequest = new JavaScriptSerializer().Serialize(refundOrderWrapper);
                SendRefundRequestToAPI(jsonRefundRequest);
                return "Refund Approved";
            }
            catch (Exception e)
            {
                if (_purchaseId > 0)
                {
                    RefundWrapper voidRefundOrderWrapper = new RefundWrapper()
                    {
                        refCode = _refundRef,
                        refundAmount = _amount,
                        originator = new Originator()
                        {
                            locationId = _storeCode,
                            deviceRefCode = _storeCode,
                            staffActor = new StaffActor()
                            {
                                refCode = _staffCode
                            }
                        }
                    };
                    string voidRefundRequest = new JavaScriptSerializer().Serialize(voidRefundOrderWrapper);
                    VoidRefundRequest(voidRefundRequest);
                }

                return $"An error has occured when creating the refund request : {e.Message}";
            }
            finally
            {
                Clear();
            }
        }

        /// <summary>
        /// Looks up the purchase id saved for the invoice number and returns the raw status string
        /// from a single poll. An invoice that is not in the file, such as one older than the last
        /// 100 saved, gives an error string instead.
        /// </summary>
        public string GetPurchaseStatusWithInvoiceNumber(string apiKey, string storeCode, string invoiceNumber, bool test = true)
        {

            try
            {
                _apiKey = apiKey;
                _storeCode = storeCode;
                _orderNumber = invoiceNumber;
                _test = test;

                // -1 is the lookup's not-found value. The id must be set before
                // PollPurchaseRequest builds its URL from it.
                _purchaseId = GetZipIdFromInfusionInvoiceNumber(_orderNumber);
                if (_purchaseId == -1) throw new Exception($"Purchase request for invoice# {invoiceNumber} not found");

                var purchaseResponse = PollPurchaseRequest();
                var curOrder = new JavaScriptSerializer().Deserialize<ZipOrder>(purchaseResponse);

                return curOrder.status;
            }
            catch (Exception e)
            {
                return $"An error has occurred when getting the purchase request status : {e.Message}";
            }
            finally
            {
                Clear();
            }
        }
        /// <summary>
        /// Voids by invoice number, sent as refCode, rather than by purchase id, so the local file
        /// is not consulted.
        /// </summary>
        public string VoidPurchaseRequest(string apiKey, string storeCode, string invoiceNumber, string staffCode, bool test = true)
        {
            try
            {
                _apiKey = apiKey;
                _storeCode = storeCode;
                _test = test;

                VoidOrder voidOrderRequest = new VoidOrder()
                {
                    originator = new Originator()
                    {
                        locationId = storeCode,
                        deviceRefCode = storeCode,
                        staffActor = new StaffActor()
                        {
                            refCode = staffCode
                        }
                    },

                    refCode = invoiceNumber
                };
                

                string voidJson = new JavaScriptSerializer().Serialize(voidOrderRequest);
                // With a single string argument, this call resolves to the private overload that
                // posts the JSON, not to this public method.
                VoidPurchaseRequest(voidJson);

                return "Purchase request voided successfully";
            }
            catch (Exception e)
            {
                return $"An error has occurred when voiding purchase request : {e.Message}";
            }
            finally
            {
                Clear();
            }
        }

        /// <summary>
        /// Posts the refund to the URL for _orderNumber and returns the response body. An error
        /// status makes GetResponse throw a WebException, which reaches the caller's catch.
        /// </summary>
        private string SendRefundRequestToAPI(string jsonRefundRequest)
        {
            // Basic authentication uses the key as the user name with an empty password. For
            // example, key abc becomes "abc:" before Base64 encoding.
            byte[] header = Encoding.UTF8.GetBytes($"{_apiKey}:");
            string encodedHeader = $"Basic {Convert.ToBase64String(header)}";
            string endpoint = (_test? _apiTestUrl : _apiProdUrl) + string.Format(_createRefundRequestEndpoint, _orderNumber);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.KeepAlive = true;
            request.PreAuthenticate = true;
            request.Headers[HttpRequestHeader.Authorization] = encodedHeader;
            request.ContentType = "application/json";
            // Counts UTF-8 bytes, which matches what the StreamWriter below writes, because its
            // default encoding is UTF-8 without a byte-order mark. Giving the writer another
            // encoding would make the declared length wrong.
            request.ContentLength = Encoding.UTF8.GetByteCount(jsonRefundRequest);
            request.Method = "POST";

            // The writer is disposed before GetResponse, so the whole body has been written when
            // the response is requested.
            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(jsonRefundRequest);
            }

            HttpWebResponse httpResponse = request.GetResponse() as HttpWebResponse;
            StreamReader reader = new StreamReader(httpResponse.GetResponseStream());
            var responseText = reader.ReadToEnd();
            httpResponse.Close();
            return responseText;
        }
        /// <summary>
        /// Same request shape and authentication as SendRefundRequestToAPI, but posted to the
        /// refund-void URL for _orderNumber.
        /// </summary>
        private string VoidRefundRequest(string jsonVoidRefundRequest)
        {
            byte[] header = Encoding.UTF8.GetBytes($"{_apiKey}:");
            string encodedHeader = $"Basic {Convert.ToBase64String(header)}";
            string endpoint = (_test ? _apiTestUrl : _apiProdUrl) + string.Format(_voidRefundRequestEndpoint, _orderNumber);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.PreAuthenticate = true;
            request.Headers[HttpRequestHeader.Authorization] = encodedHeader;
            request.ContentType = "application/json";
            request.ContentLength = Encoding.UTF8.GetByteCount(jsonVoidRefundRequest);
            request.Method = "POST";

            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(jsonVoidRefundRequest);
            }


            WebResponse response = request.GetResponse();
            StreamReader reader = new StreamReader(response.GetResponseStream());
            var responseText = reader.ReadToEnd();
            response.Close();
            return responseText;
        }

        /// <summary>
        /// Posts to the create endpoint. CreatePurchaseRequest needs the returned JSON to carry id
        /// and status.
        /// </summary>
        private string SendPurchaseRequestToAPI(string jsonPurchaseRequest)
        {
            byte[] header = Encoding.UTF8.GetBytes($"{_apiKey}:");
            string encodedHeader = $"Basic {Convert.ToBase64String(header)}";
            string endpoint = (_test? _apiTestUrl : _apiProdUrl) + _createPurchaseRequestEndpoint;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.KeepAlive = true;
            request.PreAuthenticate = true;
            request.Headers[HttpRequestHeader.Authorization] = encodedHeader;
            request.ContentType = "application/json";
            request.ContentLength = Encoding.UTF8.GetByteCount(jsonPurchaseRequest);
            request.Method = "POST";

            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(jsonPurchaseRequest);
            }

            HttpWebResponse httpResponse = request.GetResponse() as HttpWebResponse;
            StreamReader reader = new StreamReader(httpResponse.GetResponseStream());
            var responseText = reader.ReadToEnd();
            httpResponse.Close();
            return responseText;
        }
        /// <summary>
        /// GET for the current state of _purchaseId. With the id still 0 it would query
        /// purchaserequests/0, so every caller sets the id first.
        /// </summary>
        private string PollPurchaseRequest()
        {

            byte[] header = Encoding.UTF8.GetBytes($"{_apiKey}:");
            string encodedHeader = $"Basic {Convert.ToBase64String(header)}";
            string endpoint = $"{(_test ? _apiTestUrl : _apiProdUrl)}{_pollPurchaseRequestEndpoint}{_purchaseId}";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.PreAuthenticate = true;
            request.Headers[HttpRequestHeader.Authorization] = encodedHeader;
            request.ContentType = "application/json";
            request.Method = "GET";
            WebResponse response = request.GetResponse();
            StreamReader reader = new StreamReader(response.GetResponseStream());
            var responseText = reader.ReadToEnd();
            response.Close();
            return responseText;
        }
        /// <summary>
        /// Posts to the fixed void endpoint, so the purchase to void is identified only by the
        /// refCode inside the JSON.
        /// </summary>
        private string VoidPurchaseRequest(string jsonVoidRequest)
        {
            byte[] header = Encoding.UTF8.GetBytes($"{_apiKey}:");
            string encodedHeader = $"Basic {Convert.ToBase64String(header)}";
            string endpoint =(_test ? _apiTestUrl : _apiProdUrl) + _voidPurchaseRequestEndpoint;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.PreAuthenticate = true;
            request.Headers[HttpRequestHeader.Authorization] = encodedHeader;
            request.ContentType = "application/json";
            request.ContentLength = Encoding.UTF8.GetByteCount(jsonVoidRequest);
            request.Method = "POST";

            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(jsonVoidRequest);
            }

            WebResponse response = request.GetResponse();
            StreamReader reader = new StreamReader(response.GetResponseStream());
            var responseText = reader.ReadToEnd();
            response.Close();
            return responseText;
        }

        /// <summary>
        /// Appends an id|invoice line to the file next to the executing assembly. Once the count
        /// passes 100 it drops the oldest line: 100 existing lines plus one gives 101, and removing
        /// the first leaves 100. Repeated invoice numbers are kept as separate lines.
        /// </summary>
        private void SaveZipIdAgainstInvoiceNumber(string invoiceNumber, int zipId)
        {
            string dbPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + _dbFileName;
            // Creating an empty file first lets ReadAllLines succeed on the very first run.
            if (!File.Exists(dbPath)) File.Create(dbPath).Close();
            var contents = File.ReadAllLines(dbPath).ToList();
            contents.Add($"{zipId}|{invoiceNumber}");

            if (contents.Count > 100) //keep only the last 100 invoices for comparison. 
            {
                contents.RemoveAt(0);
            }

            File.WriteAllLines(dbPath, contents);
        }

        /// <summary>
        /// Returns the id from the matching line, or -1 when no line matches. Each line is split on
        /// '|': the id is compared from before the first '|', and the invoice number from the text
        /// after it.
        /// </summary>
        private int GetZipIdFromInfusionInvoiceNumber(string invoiceNumber)
        {
            string dbPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + _dbFileName;
            if (!File.Exists(dbPath)) File.Create(dbPath).Close();

            var contents = File.ReadAllLines(dbPath).ToList();

            if (contents.Count > 0)
            {
                foreach (var content in Enumerable.Reverse(contents))
                {
                    string curZipId = content.Split('|')[0];
                    string curInvoiceNumber = content.Split('|')[1];
                    // Scans from the newest entry, so when an invoice number appears twice, as
                    // after a voided attempt and a retry, the last saved id wins.
                    if (curInvoiceNumber == invoiceNumber)
                    {
                        // int.Parse throws if the stored id is not numeric, and the public caller
                        // turns that into its error string.
                        return int.Parse(curZipId);
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Resets the purchase id, amount, test flag and the key, store, customer, staff and order
        /// values to their starting values.
        /// </summary>
        private void Clear()
        {
            _purchaseId = 0;
            _amount = 0;
            _test = true; //set to false for live
            _apiKey = string.Empty;
            _storeCode = string.Empty;
            _customerCode = string.Empty;
            _staffCode = string.Empty;
            _orderNumber = string.Empty;
        }
        #endregion
    }
}
