/*
 * Reads a purchase order through a COM gateway and uploads it as JSON to a remote order API.
 * ProcessPo drives the sequence: it picks the highest-numbered registered gateway ProgID, creates
 * that object, sets its data folder and logs in, then reads credentials from a code record, loads
 * the order header and lines, and posts them. The gateway object is passed to each helper and
 * holds the open and selected table state, so each helper opens, selects and closes its own
 * tables. Results come back as strings prefixed "00" for success or "01" for any exception.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.IO;
using FendaRix.RGSDTO;

namespace FendaRix
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("60BE60B6-B933-483A-B50E-A255A3F108A9")]
    public class RGS : IComRgsInterface
    {
        private const string apiUrl = "https://rgs-api.prontoavenue.biz/api/json/order/v6";

        public RGS()
        { }

        /// <summary>
        /// The first two characters of the returned string are the status ("00" or "01") and the
        /// rest is the message, so callers parse the prefix rather than catch exceptions; registry,
        /// login, lookup and HTTP failures all end in the catch below.
        /// </summary>
        public string ProcessPo(string ordNum, string dataFolder, string company = "Demo Application", string code = "RGSPOEDI")
        {
            try
            {
                string gatewayName = GetLatestGateway();

                Type gwType = Type.GetTypeFromProgID(gatewayName);
                dynamic ibsgw = Activator.CreateInstance(gwType);

                // The data folder is set before login, in the order the gateway calls are made
                // here.
                ibsgw.setpath(dataFolder);

                dynamic gwResult = ibsgw.login(company);

                // login returns a dynamic value; zero or below counts as failure, and the
                // gateway's last error text is added to the message.
                if (gwResult <= 0)
                {
                    throw new Exception(string.Format("Unable to log in to Infusion - {0}", ibsgw.LASTERRORMESSAGE));
                }

                //GET AUTHENTIFICATION INFO
                AuthentificationInfo authInfo = GetAuthentificationInfo(ibsgw, code);

                // The account line from the credentials record becomes the order's debtor.
                PurchaseOrder purchaseOrder = GetPoFromInfusion(ordNum, authInfo.Account, ibsgw);

                SendPoToApi(purchaseOrder, authInfo);

                return string.Format("00The Purchase Order #{0} was uploaded successfuly", ordNum);
            }
            catch (Exception ex)
            {
                return $"01An error has occured : {ex.Message}";
            }
        }

        /// <summary>
        /// Scans HKEY_CLASSES_ROOT for names starting with "ibsgateway", takes the number after
        /// that prefix in the part before the first dot, and returns the full name with the largest
        /// number. For example "IBSGateway7.Gateway" and "IBSGateway12.Gateway" give 7 and 12, so
        /// the second wins; "ibsgateway.Foo" leaves nothing after the prefix and is skipped.
        /// </summary>
        private string GetLatestGateway()
        {
            string gatewayName = string.Empty;

            List<string> registryKeys = Registry.ClassesRoot.GetSubKeyNames().Where(x => x.StartsWith("ibsgateway", StringComparison.InvariantCultureIgnoreCase)).ToList();
            Dictionary<int, string> keys = new Dictionary<int, string>();
            foreach (string key in registryKeys)
            {
                var parts = key.Split(new char[] { '.' });

                if (parts.Count() > 0)
                {
                    // Splitting the upper-cased part on the prefix with RemoveEmptyEntries leaves
                    // the text after it as element 0; a non-numeric remainder fails TryParse and
                    // is ignored.
                    string[] ibsVersionParts = parts[0].ToUpper().Split(new string[] { "IBSGATEWAY" }, StringSplitOptions.RemoveEmptyEntries);

                    if (ibsVersionParts.Count() > 0)
                    {
                        int keyVersion;

                        if (int.TryParse(ibsVersionParts[0], out keyVersion))
                        {
                            //Add key if it doesn't exist
                            if (!keys.ContainsKey(keyVersion))
                            {
                                // When several names share a version number, the first one
                                // enumerated is kept.
                                keys.Add(keyVersion, key);
                            }
                        }
                    }
                }
            }

            if (keys.Count > 0)
            {
                gatewayName = keys.OrderByDescending(x => x.Key).FirstOrDefault().Value;
            }

            // Empty here only when no name parsed to a version number.
            if (string.IsNullOrEmpty(gatewayName))
                throw new Exception("A registered gateway could not be found");

            return gatewayName;
        }

        /// <summary>
        /// Reads the data field of the edidata record whose code matches and expects at least three
        /// lines in it: account, user name and password, in that order. Any lines after the third
        /// are ignored.
        /// </summary>
        private AuthentificationInfo GetAuthentificationInfo(dynamic ibsgw, string code)
        {
            ibsgw.Open("edidata", "edidata");
            ibsgw.Select("edidata");
            if (ibsgw.Locate(string.Format("code='{0}'", code)) != 1)
                throw new Exception($"Could not find required RGS data in Infusion (could not locate {code} record)");

            string authStr = ibsgw.Get("data").ToString().Trim();

            if (string.IsNullOrEmpty(authStr))
                throw new Exception($"Could not find required RGS data in Infusion (no data found in {code} record)");

            // CRLF is tried first; if that yields fewer than three parts the text is split on bare
            // CR. For example "A\rB\rC" gives one part on the first split and three on the second.
            var authData = authStr.Split(new string[] { "\r\n" }, StringSplitOptions.None);

            if (authData.Length < 3)
            {
                authData = authStr.Split(new string[] { "\r" }, StringSplitOptions.None);
                if (authData.Length < 3)
                    throw new Exception($"Could not find required RGS data in Infusion (data in {code} record in incorrect format)");
            }

            ibsgw.Close("edidata");

            AuthentificationInfo info = new AuthentificationInfo();
            info.Account = authData[0];
            info.UserName = authData[1];
            info.Password = authData[2];

            return info;
        }

        /// <summary>
        /// Builds the order from the pordidx header row matched by ordNum and the pordln rows
        /// filtered by its link value. Address fields dadd1 to dadd3 map to address1, address6 and
        /// address7, while address2 to address5 and every payment field are preset to empty strings
        /// so they serialize as "" rather than null.
        /// </summary>
        private PurchaseOrder GetPoFromInfusion(string ordNum, string debtor, dynamic ibsgw)
        {
            //LOAD ORDER
            PurchaseOrder purchaseOrder = new PurchaseOrder()
            {
                debtor = debtor,
                delivery_address = new DeliveryAddress()
                {
                    address2 = string.Empty,
                    address3 = string.Empty,
                    address4 = string.Empty,
                    address5 = string.Empty
                },
                payment = new Payment()
                {
                    amount = string.Empty,
                    bank_code = string.Empty,
                    currency_code = string.Empty,
                    method = string.Empty,
                    reference = string.Empty,
                    tax_rate_code = string.Empty
                },
                lines = new List<PurchaseOrderLine>()
            };

            ibsgw.Open("pordidx", "pordidx");
            ibsgw.Select("pordidx");

            if (ibsgw.Locate(string.Format("ordnum='{0}'", ordNum)) != 1)
            {
                throw new Exception(string.Format("Could not find purchase order in Infusion - {0}", ibsgw.LASTERRORMESSAGE));
            }

            purchaseOrder.customer_reference = ibsgw.Get("ordnum").ToString().Trim();
            purchaseOrder.delivery_instructions = ibsgw.Get("method").ToString().Trim();

            //LOAD DELIVERY ADDRESS
            DeliveryAddress address = purchaseOrder.delivery_address;
            address.address1 = ibsgw.Get("dadd1").ToString().Trim();
            address.address6 = ibsgw.Get("dadd2").ToString().Trim();
            address.address7 = ibsgw.Get("dadd3").ToString().Trim();
            address.postcode = ibsgw.Get("dpostcode").ToString().Trim();
            address.phone = ibsgw.Get("phone").ToString().Trim();

            // The link is read before pordidx is closed because it keys the line lookup; when it
            // is "-1" the lookup is skipped and the order is sent with an empty lines list.
            dynamic lnkStr = ibsgw.Get("link").ToString();

            ibsgw.Close("pordidx");


            if (lnkStr != "-1")
            {
                ibsgw.Open("pordln", "pordln");
                // The filter is set before Select so iteration visits only this order's lines;
                // Skip advances until isEOF.
                ibsgw.SetFilter(string.Format("link={0}", lnkStr));
                ibsgw.Select("pordln");

                while (!ibsgw.isEOF())
                {
                    PurchaseOrderLine purchaseOrderLine = new PurchaseOrderLine();
                    purchaseOrderLine.item_code = ibsgw.Get("code").ToString().Trim();
                    // Quantity is passed on as the trimmed text of the ordered field, and each
                    // line gets type "SN".
                    purchaseOrderLine.quantity = ibsgw.Get("ordered").ToString().Trim();
                    purchaseOrderLine.type = "SN";
                    purchaseOrder.lines.Add(purchaseOrderLine);

                    ibsgw.Skip("pordln");
                }

                ibsgw.Close("pordln");
            }

            return purchaseOrder;
        }

        /// <summary>
        /// Posts the serialized order with Basic authorization. GetResponse throws a WebException
        /// on a non-success status, so a rejected order surfaces as an exception; the response body
        /// is not read.
        /// </summary>
        private void SendPoToApi(PurchaseOrder purchaseOrder, AuthentificationInfo authInfo)
        {
            try
            {
                //GET AUTHENTIFICATION HEADER
                byte[] accountBytes = Encoding.UTF8.GetBytes(string.Format("{0}:{1}", authInfo.UserName, authInfo.Password));
                string requestBody = new JavaScriptSerializer().Serialize(purchaseOrder);
                // The header is base64 of "user:password" in UTF-8, e.g. user "u" and password "p"
                // give "Basic dTpw".
                string auth = string.Format("Basic {0}", Convert.ToBase64String(accountBytes));

                //Create the web request
                HttpWebRequest request = WebRequest.Create(apiUrl) as HttpWebRequest;
                request.PreAuthenticate = true;
                request.Headers[HttpRequestHeader.Authorization] = auth;
                request.ContentType = "application/json";
                // The UTF-8 byte count matches what StreamWriter writes, since its default
                // encoding is UTF-8 without a byte order mark.
                request.ContentLength = Encoding.UTF8.GetByteCount(requestBody);
                request.Method = "POST";

                // Disposing the writer flushes and closes the request stream, which has to happen
                // before GetResponse.
                using (StreamWriter stOut = new StreamWriter(request.GetRequestStream()))
                {
                    stOut.Write(requestBody);
                }

                //  Send the post
                WebResponse response = request.GetResponse();
                response.Close();
            }
            catch (Exception)
            {
                // A refused or failed upload reaches ProcessPo, which returns it as "01...".
                throw;
            }
        }
    }
}
