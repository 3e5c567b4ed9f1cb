/*
 * Runs purchase, refund, status and void operations for COM callers, returning status or error
 * strings instead of throwing. Unlike ZipPayAU it keeps no instance state. Each public call
 * fetches its own bearer token through GetAccessToken and sends requests through DoPostRequest or
 * DoGetRequest. Posts also carry the terminal id header. A local file maps each order id to its
 * invoice number, with one line per invoice. The refund, status and void paths read the order id
 * from that file, so the order must first have been created through CreatePurchaseRequest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using FendaRix.ZIPNZDTO;

namespace FendaRix
{
    [Guid("19D106AB-C1C7-4B50-BCA9-5D3DCAD870A1")]
    [ClassInterface(ClassInterfaceType.None)]
    public class ZipPayNz: IComZipPayNzInterface
    {
        #region Constants
        private const string _apiTestUrl = "https://sandbox.zip.co/nz/api/";
        private const string _apiProdUrl = "https://zip.co/nz/api/";
        private const string _testAuthTokenAPI = "https://merchant-auth-nz.sandbox.zip.co/oauth/token";
        private const string _prodAuthTokenAPI = "https://merchant-auth-nz.zip.co/oauth/token";
        private const string _createOrderEndpoint = "pos/order";
        private const string _voidOrderEndpoint = "pos/order/cancel";
        /// <summary>
        /// The {0} placeholder takes the order id, so order id 77 gives pos/order/77/status.
        /// </summary>
        private const string _pollOrderEndpoint = "pos/order/{0}/status";
        private const string _refundOrderEndpoint = "pos/order/{0}/refund";
        private const string _dbFileName = "zipnzinfo.txt";
        private const int _pollFrequency = 5000;
        #endregion Constants

        /// <summary>
        /// Creates the order, saves its id against the invoice number, then polls for "Approved".
        /// If approval does not arrive in time, it tries to cancel the order and returns an error
        /// string. The status must equal "Approved" exactly.
        /// </summary>
        public string CreatePurchaseRequest(string orderInfo, bool test = true)
        {
            try
            {
                CreatePurchaseRequestInfo orderPurchaseRequestInfo = new JavaScriptSerializer().Deserialize<CreatePurchaseRequestInfo>(orderInfo);                

                // Amount, quantities and rates arrive as strings and are parsed here under the
                // current culture. A bad value therefore ends the call before a token is requested
                // or anything is sent.
                CreateOrder order = new CreateOrder()
                {
                    customerApprovalCode = orderPurchaseRequestInfo.CustomerCode,
                    @operator = orderPurchaseRequestInfo.StaffCode,
                    amount = float.Parse(orderPurchaseRequestInfo.PayAmount),
                    merchantReference = orderPurchaseRequestInfo.OrderNumber,
                    paymentFlow = "payment",
                    items = orderPurchaseRequestInfo.OrderLines.Select(x=> new CreateOrderItem()
                    {
                        description= x.Description,
                        name = x.Code,
                        sku = x.Code,
                        quantity = float.Parse(x.Quantity),
                        price = float.Parse(x.Rate)
                    }).ToList()

                };

                string endpoint = (test? _apiTestUrl : _apiProdUrl) + _createOrderEndpoint;
                // This token is reused for the create and for every poll. The void below fetches
                // its own token.
                string accessToken = GetAccessToken(orderPurchaseRequestInfo.ApiUserId, orderPurchaseRequestInfo.ApiUserPassword, test);
                string orderJson = new JavaScriptSerializer().Serialize(order);
                List<Tuple<string, string>> requestHeaders = new List<Tuple<string, string>>()
                    {
                        new Tuple<string, string>("partpay-terminalid", orderPurchaseRequestInfo.TerminalId)
                    };


                string apiResponse = DoPostRequest(endpoint, accessToken, orderJson, requestHeaders);

                
                CreateOrderResponse orderResponse = new JavaScriptSerializer().Deserialize<CreateOrderResponse>(apiResponse);
                string zipOrderId = orderResponse.OrderId;

                // Without an OrderId nothing can be polled or cancelled, so the call stops before
                // anything is saved.
                if (string.IsNullOrEmpty(zipOrderId)) throw new Exception("Invalid response from the ZIP API");

                // Saved before polling because the void path below looks up the order id in this
                // file by invoice number.
                SaveZipIdAgainstInvoiceNumber(orderPurchaseRequestInfo.OrderNumber, zipOrderId);



                //Poll for the status
                int curTime = 0;
                // "0" is a starting value that never equals "Approved", so the loop always runs at
                // least once.
                string status = "0";
                string endpointPolling = (test ? _apiTestUrl : _apiProdUrl) + string.Format(_pollOrderEndpoint, zipOrderId);
                // Only an exact "Approved" ends the loop early. Any other status, including a
                // decline, keeps polling. The limit is checked before each sleep, so curTime runs
                // 0, 5000, … 60000 and the loop stops at 65000 after 13 polls.
                while (status != "Approved" && curTime <= 60000)
                {
                    Thread.Sleep(_pollFrequency);
                    curTime += _pollFrequency;
                    // A failed poll or a null poll result keeps the last status, so a run of them
                    // ends in a timeout and a void.
                    try
                    {
                        var pollResponse = DoGetRequest(endpointPolling, accessToken);
                        PollOrder pollOrder = new JavaScriptSerializer().Deserialize<PollOrder>(pollResponse);
                        if (pollOrder != null) status = pollOrder.orderStatus;
                    }
                    catch (Exception) { } //ignored
                }


                if (status != "Approved")
                {
                    bool voided = false;
                    try
                    {
                        VoidPurchaseRequestInfo voidPurchaseRequestInfo = new VoidPurchaseRequestInfo()
                        {
                            ApiUserId = orderPurchaseRequestInfo.ApiUserId,
                            ApiUserPassword = orderPurchaseRequestInfo.ApiUserPassword,
                            OrderNumber = orderPurchaseRequestInfo.OrderNumber,
                            StaffCode = orderPurchaseRequestInfo.StaffCode,
                            TerminalId = orderPurchaseRequestInfo.TerminalId
                        };
                        // VoidPurchaseRequest reports failure as a string instead of throwing, so
                        // success is judged by the absence of its error prefix. This text must
                        // stay identical to the message in that method's catch block.
                        voided = !VoidPurchaseRequest(new JavaScriptSerializer().Serialize(voidPurchaseRequestInfo), test)
                            .StartsWith("An error has occured when processing the void request");
                    }
                    catch (Exception) { } //ignored

                    // The mapping is removed only once the order is cancelled; after a failed void
                    // it stays, so the order can still be voided by invoice number.
                    if (voided) DeleteZipIdInvoiceNumberPair(orderPurchaseRequestInfo.OrderNumber, zipOrderId);

                    // Thrown into the outer catch so that the caller receives the usual error
                    // string.
                    throw new Exception("Customer did not approve the transaction");
                }

                return $"Transaction Approved :{zipOrderId}";
            }
            catch (Exception e)
            {
                return $"An error has occurred while processing the ZIP payment :{e.Message}";
            }
        }

        /// <summary>
        /// Finds the order id saved for OriginalInvoiceNumber and posts a refund for RefundAmount.
        /// Any response that GetResponse does not treat as an error counts as approved. An invoice
        /// missing from the file throws before any token is requested.
        /// </summary>
        public string CreateRefundRequest(string refundInfo, bool test = true)
        {
            try
            {
                RefundPurchaseRequestInfo refundOrderInfo = new JavaScriptSerializer().Deserialize<RefundPurchaseRequestInfo>(refundInfo);

                RefundOrder refund = new RefundOrder()
                {
                    amount = float.Parse(refundOrderInfo.RefundAmount),
                    merchantRefundReference = refundOrderInfo.RefundInvoiceNumber,
                    @operator = refundOrderInfo.StaffCode
                };

                string zipId = GetZipIdFromInfusionInvoiceNumber(refundOrderInfo.OriginalInvoiceNumber);
                string endpoint = (test ? _apiTestUrl : _apiProdUrl) + string.Format(_refundOrderEndpoint, zipId);
                string accessToken = GetAccessToken(refundOrderInfo.ApiUserId, refundOrderInfo.ApiUserPassword, test);
                string refundJson = new JavaScriptSerializer().Serialize(refund);
                List<Tuple<string, string>> requestHeaders = new List<Tuple<string, string>>()
                    {
                        new Tuple<string, string>("partpay-terminalid", refundOrderInfo.TerminalId)
                    };

                DoPostRequest(endpoint, accessToken, refundJson, requestHeaders);

                return "Refund Approved";
            }
            catch (Exception e)
            {
                return $"An error has occured when processing the refund request : {e.Message}";
            }
        }

        /// <summary>
        /// Returns the raw orderStatus from one poll. If the response deserializes to null, it
        /// returns a fixed error string instead.
        /// </summary>
        public string GetPurchaseStatusWithInvoiceNumber(string apiUserId, string apiUserPassword, string invoiceNumber, bool test = true)
        {

            try
            {

                string zipId = GetZipIdFromInfusionInvoiceNumber(invoiceNumber);
                string accessToken = GetAccessToken(apiUserId, apiUserPassword, test);

                string endpointPolling = (test ? _apiTestUrl : _apiProdUrl) + string.Format(_pollOrderEndpoint, zipId);
                var pollResponse = DoGetRequest(endpointPolling, accessToken);
                PollOrder pollOrder = new JavaScriptSerializer().Deserialize<PollOrder>(pollResponse);
                if (pollOrder != null) return pollOrder.orderStatus;
                
                return "An error has occurred while processing the ZIP order status";

            }
            catch (Exception e)
            {
                return $"An error has occurred while retrieving the ZIP order status :{e.Message}";
            }
        }
        /// <summary>
        /// Cancels the order saved for OrderNumber and returns the API's response body on success.
        /// Every failure returns a string starting with the prefix that CreatePurchaseRequest
        /// checks for.
        /// </summary>
        public string VoidPurchaseRequest(string voidInfo, bool test = true)
        {
            try
            {
                VoidPurchaseRequestInfo voidPurchaseRequestInfo = new JavaScriptSerializer().Deserialize<VoidPurchaseRequestInfo>(voidInfo);

                string zipId = GetZipIdFromInfusionInvoiceNumber(voidPurchaseRequestInfo.OrderNumber);

                VoidOrder voidOrder = new VoidOrder()
                { 
                    cancelOrderId = zipId,
                    @operator = voidPurchaseRequestInfo.StaffCode
                };

                string endpoint = (test? _apiTestUrl : _apiProdUrl) + _voidOrderEndpoint;
                string accessToken = GetAccessToken(voidPurchaseRequestInfo.ApiUserId, voidPurchaseRequestInfo.ApiUserPassword, test);
                string voidJson = new JavaScriptSerializer().Serialize(voidOrder);
                List<Tuple<string, string>> requestHeaders = new List<Tuple<string, string>>()
                    {
                        new Tuple<string, string>("partpay-terminalid", voidPurchaseRequestInfo.TerminalId)
                    };
                return DoPostRequest(endpoint, accessToken, voidJson, requestHeaders);
                
            }
            catch (Exception e)
            {
                return $"An error has occured when processing the void request : {e.Message}";
            }
        }

        /// <summary>
        /// Exchanges the API user id and password for a bearer token using the client-credentials
        /// grant. The token request itself goes out with no Authorization header, because the auth
        /// argument is empty.
        /// </summary>
        private string GetAccessToken(string userId, string userPassword, bool test)
        {
            // ServicePointManager is process-wide, so this TLS 1.2 setting also applies to every
            // later request the process makes.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            AuthToken tokenRequest = new AuthToken()
            {
                audience = test ? "https://auth-dev.partpay.co.nz" : "https://auth.partpay.co.nz",
                client_id = userId,
                client_secret = userPassword,
                grant_type = "client_credentials"
            };
            string tokenRequestJson = new JavaScriptSerializer().Serialize(tokenRequest);
            string endpoint = test ? _testAuthTokenAPI : _prodAuthTokenAPI;
            string apiResponse = DoPostRequest(endpoint, string.Empty, tokenRequestJson);
            AuthTokenResponse authTokenResponse = new JavaScriptSerializer().Deserialize<AuthTokenResponse>(apiResponse);
            // If the response has no access_token, this returns null. DoPostRequest and
            // DoGetRequest then send no Authorization header.
            return authTokenResponse.access_token;
        }
        /// <summary>
        /// Posts a JSON body with an optional bearer token and optional extra headers, and returns
        /// the response text. An error status makes GetResponse throw a WebException back to the
        /// caller.
        /// </summary>
        private string DoPostRequest(string url, string auth, string json, List<Tuple<string, string>> headers = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.KeepAlive = true;

            if (!string.IsNullOrEmpty(auth))
            {
                request.Headers[HttpRequestHeader.Authorization] = $"Bearer {auth}";
                request.PreAuthenticate = true;
            }
            request.ContentType = "application/json";
            // This UTF-8 byte count matches the StreamWriter below, whose default encoding is
            // UTF-8 without a byte-order mark.
            request.ContentLength = Encoding.UTF8.GetByteCount(json);
            request.Method = "POST";

            if (headers != null && headers.Count > 0)
            {
                foreach (var header in headers)
                {
                    // The indexer replaces any existing header of the same name.
                    request.Headers[header.Item1] = header.Item2;
                }
            }

            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(json);
            }

            HttpWebResponse httpResponse = request.GetResponse() as HttpWebResponse;
            StreamReader reader = new StreamReader(httpResponse.GetResponseStream());
            var responseText = reader.ReadToEnd();
            httpResponse.Close();
            return responseText;
        }
        /// <summary>
        /// Same as DoPostRequest, but with no request body and no extra headers.
        /// </summary>
        private string DoGetRequest(string url, string auth)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.KeepAlive = true;

            if (!string.IsNullOrEmpty(auth))
            {
                request.Headers[HttpRequestHeader.Authorization] = $"Bearer {auth}";
                request.PreAuthenticate = true;
            }
            request.ContentType = "application/json";
            request.Method = "GET";

            HttpWebResponse httpResponse = request.GetResponse() as HttpWebResponse;
            StreamReader reader = new StreamReader(httpResponse.GetResponseStream());
            var responseText = reader.ReadToEnd();
            httpResponse.Close();
            return responseText;
        }

        private void SaveZipIdAgainstInvoiceNumber(string invoiceNumber, string zipId)
        {
            string dbPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + _dbFileName;
            if (!File.Exists(dbPath)) File.Create(dbPath).Close();
            var contents = File.ReadAllLines(dbPath).ToList();
            // An entry from an earlier attempt at the same invoice number is replaced, so the
            // lookup finds the newest order. The whole invoice number after the '|' must match,
            // so an entry for "123" is kept when invoice "12" is saved.
            contents.RemoveAll(o => o.Split('|')[1] == invoiceNumber);
            contents.Add($"{zipId}|{invoiceNumber}");

            // RemoveAll may already have shortened the list, so this trim only runs when 100 lines
            // existed and none matched. In that case 100 + 1 = 101, and the oldest line is
            // dropped.
            if (contents.Count > 100) //keep only the last 100 invoices for comparison. 
            {
                contents.RemoveAt(0);
            }

            File.WriteAllLines(dbPath, contents);

        }

        /// <summary>
        /// Scans from the oldest line and returns the first match. Each save removes earlier lines
        /// for the same invoice, so only one line can match when this class is the only writer. An
        /// unknown invoice throws, and each public caller turns that into its error string.
        /// </summary>
        private string GetZipIdFromInfusionInvoiceNumber(string invoiceNumber)
        {
            string dbPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + _dbFileName;
            if (!File.Exists(dbPath)) File.Create(dbPath).Close();

            var contents = File.ReadAllLines(dbPath).ToList();

            if (contents.Count > 0)
            {
                foreach (var content in contents)
                {
                    string curZipId = content.Split('|')[0];
                    string curInvoiceNumber = content.Split('|')[1];
                    if (curInvoiceNumber == invoiceNumber)
                    {
                        return curZipId;
                    }
                }
            }

            throw new Exception($"Could not find Zip order for invoice# {invoiceNumber}");
        }

        /// <summary>
        /// List.Remove drops only the first line equal to the exact id|invoice text, so a line for
        /// the same invoice with a different id is kept.
        /// </summary>
        private void DeleteZipIdInvoiceNumberPair(string invoiceNumber, string zipId)
        {
            string dbPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + _dbFileName;
            if (!File.Exists(dbPath)) File.Create(dbPath).Close();
            var contents = File.ReadAllLines(dbPath).ToList();

            contents.Remove($"{zipId}|{invoiceNumber}");

            File.WriteAllLines(dbPath, contents);
        }

    }
}
