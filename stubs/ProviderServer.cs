// Stand-in for the four web APIs that the FendaRix classes post to, which this machine cannot
// reach: the AU pay-later merchant API (ZipPayAU), the NZ pay-later POS API with its OAuth token
// endpoint (ZipPayNz), the RGS order API (RGS) and the dealer orders API (Lorneren). One
// HttpListener on 127.0.0.1 serves the paths of the classes' URL constants, logs each request to
// stdout and keeps its state in memory while it runs. The token endpoint is a plain sign-in
// stand-in with no user store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace FendaRix.Stubs
{
    public class ProviderServer
    {
        #region Fields
        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly List<ReceivedRequest> _received = new List<ReceivedRequest>();
        private readonly PayLaterAccounts _au = new PayLaterAccounts();
        private readonly PayLaterAccounts _nz = new PayLaterAccounts();
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private int _nextId = 0;
        #endregion Fields

        public string Address { get; }

        public ProviderServer(int port)
        {
            Address = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Address + "/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true) Serve(_listener.GetContext());
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The bodies of the requests received so far with this method and path.
        /// </summary>
        public List<string> Received(string method, string path)
        {
            lock (_received)
            {
                return _received.Where(r => r.Method == method && r.Path == path).Select(r => r.Body).ToList();
            }
        }

        #region Dispatch
        private void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            string path = request.Url.AbsolutePath;
            Console.WriteLine($"{request.HttpMethod} {path} {body}");
            lock (_received)
            {
                _received.Add(new ReceivedRequest() { Method = request.HttpMethod, Path = path, Body = body });
            }

            (int status, object reply) result;
            try
            {
                result = Handle(request, $"{request.HttpMethod} {path}", body);
            }
            catch (Exception e) when (e is ArgumentException || e is KeyNotFoundException || e is InvalidCastException)
            {
                result = (400, Error($"The body is not the JSON expected: {e.Message}"));
            }
            catch (Exception e)
            {
                result = (500, Error(e.Message));
            }

            byte[] bytes = Encoding.UTF8.GetBytes(_json.Serialize(result.reply));
            context.Response.StatusCode = result.status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, object) Handle(HttpListenerRequest request, string route, string body)
        {
            // The AU API takes Basic auth whose user is the API key, the order APIs Basic auth with
            // a user and a password. The NZ order endpoints take a Bearer token that the token
            // endpoint issued, and the class sends the terminal id header on its posts, not on its
            // status polls.
            if (route.Contains(" /v1/") && BasicCredentials(request)[0] == string.Empty) return (401, Error("API key missing"));
            // Any non-empty user and password pass here, while a real order API checks the pair
            // against its accounts.
            if ((route.Contains(" /api/json/") || route.Contains(" /dealer/")) && BasicCredentials(request).Any(string.IsNullOrEmpty))
                return (401, Error("Unauthorized"));
            if (route.Contains(" /nz/api/") && !_tokens.Contains((request.Headers["Authorization"] ?? string.Empty).Replace("Bearer ", string.Empty)))
                return (401, Error("Unauthorized"));
            if (route.StartsWith("POST /nz/api/") && string.IsNullOrEmpty(request.Headers["partpay-terminalid"])) return (400, Error("No terminal id"));

            Match match;
            if (route == "POST /v1/purchaserequests") return AuCreate(body);
            if (route == "POST /v1/purchaserequests/void") return AuVoid(body);
            if ((match = Regex.Match(route, "^GET /v1/purchaserequests/([^/]+)$")).Success) return AuPoll(match.Groups[1].Value);
            if ((match = Regex.Match(route, "^POST /v1/purchaserequests/([^/]+)/refund$")).Success) return AuRefund(match.Groups[1].Value, body);
            if (route == "POST /oauth/token") return NzToken(body);
            if (route == "POST /nz/api/pos/order") return NzCreate(body);
            if (route == "POST /nz/api/pos/order/cancel") return NzCancel(body);
            if ((match = Regex.Match(route, "^GET /nz/api/pos/order/([^/]+)/status$")).Success) return NzPoll(match.Groups[1].Value);
            if ((match = Regex.Match(route, "^POST /nz/api/pos/order/([^/]+)/refund$")).Success) return NzRefund(match.Groups[1].Value, body);
            if (route == "POST /api/json/order/v6") return RgsOrder(body);
            if (route == "POST /dealer/orders") return DealerOrder(body);
            return (404, Error($"No endpoint for {route}"));
        }
        #endregion Dispatch

        #region AU pay-later API
        private (int, object) AuCreate(string body)
        {
            var order = _json.Deserialize<Dictionary<string, object>>(body);
            var account = (Dictionary<string, object>)order["accountIdentifier"];
            Purchase purchase = _au.Create((++_nextId).ToString(), (string)order["refCode"], (string)account["value"], Convert.ToDecimal(order["payAmount"]), "pending");
            return (201, AuReply(purchase));
        }

        private (int, object) AuPoll(string id)
        {
            Purchase purchase = _au.Find(id);
            if (purchase == null) return (404, Error($"No purchase request {id}"));
            _au.Answer(purchase, "approved", "declined");
            return (200, AuReply(purchase));
        }

        private (int, object) AuVoid(string body)
        {
            string refCode = (string)_json.Deserialize<Dictionary<string, object>>(body)["refCode"];
            Purchase purchase = _au.Purchases.LastOrDefault(p => p.RefCode == refCode);
            if (purchase == null) return (404, Error($"No purchase request with refCode {refCode}"));
            _au.Cancel(purchase, "voided");
            return (200, AuReply(purchase));
        }

        private (int, object) AuRefund(string id, string body)
        {
            var refund = _json.Deserialize<Dictionary<string, object>>(body);
            return Refund(_au, id, Convert.ToDecimal(refund["refundAmount"]), refund["refCode"]);
        }

        private static object AuReply(Purchase purchase)
        {
            return new { id = int.Parse(purchase.Id), refCode = purchase.RefCode, status = purchase.Status };
        }
        #endregion AU pay-later API

        #region NZ pay-later API
        private (int, object) NzToken(string body)
        {
            var tokenRequest = _json.Deserialize<Dictionary<string, object>>(body);
            // Any non-empty client id and secret get a token here, while a real client-credentials
            // token endpoint checks them against its registered clients.
            if (string.IsNullOrEmpty(Field(tokenRequest, "client_id")) || string.IsNullOrEmpty(Field(tokenRequest, "client_secret"))
                || Field(tokenRequest, "grant_type") != "client_credentials")
                return (401, Error("access_denied"));

            string token = Guid.NewGuid().ToString("N");
            _tokens.Add(token);
            return (200, new { access_token = token, token_type = "Bearer" });
        }

        private (int, object) NzCreate(string body)
        {
            var order = _json.Deserialize<Dictionary<string, object>>(body);
            Purchase purchase = _nz.Create(Guid.NewGuid().ToString("N"), (string)order["merchantReference"], (string)order["customerApprovalCode"], Convert.ToDecimal(order["amount"]), "Pending");
            return (201, new { orderId = purchase.Id, orderStatus = purchase.Status });
        }

        private (int, object) NzPoll(string id)
        {
            Purchase purchase = _nz.Find(id);
            if (purchase == null) return (404, Error($"No order {id}"));
            _nz.Answer(purchase, "Approved", "Declined");
            return (200, new { orderStatus = purchase.Status });
        }

        private (int, object) NzCancel(string body)
        {
            string id = (string)_json.Deserialize<Dictionary<string, object>>(body)["cancelOrderId"];
            Purchase purchase = _nz.Find(id);
            if (purchase == null) return (404, Error($"No order {id}"));
            _nz.Cancel(purchase, "Cancelled");
            return (200, new { orderId = purchase.Id, merchantReference = purchase.RefCode, amount = purchase.Amount, orderStatus = purchase.Status });
        }

        private (int, object) NzRefund(string id, string body)
        {
            var refund = _json.Deserialize<Dictionary<string, object>>(body);
            return Refund(_nz, id, Convert.ToDecimal(refund["amount"]), refund["merchantRefundReference"]);
        }
        #endregion NZ pay-later API

        #region Order APIs
        private (int, object) RgsOrder(string body)
        {
            var order = _json.Deserialize<Dictionary<string, object>>(body);
            if (order == null || !order.ContainsKey("customer_reference") || !order.ContainsKey("debtor") || !(order.ContainsKey("lines") && order["lines"] is IList))
                return (400, Error("A purchase order needs customer_reference, debtor and lines"));
            return (200, new { order_number = (++_nextId).ToString(), customer_reference = order["customer_reference"] });
        }

        private (int, object) DealerOrder(string body)
        {
            object order = _json.DeserializeObject(body);
            return (201, new { id = ++_nextId, order = order });
        }
        #endregion Order APIs

        #region Helpers
        private (int, object) Refund(PayLaterAccounts accounts, string id, decimal amount, object refCode)
        {
            Purchase purchase = accounts.Find(id);
            if (purchase == null) return (404, Error($"No purchase {id}"));
            if (!accounts.Refund(purchase, amount)) return (400, Error("The refunds would pass the paid amount"));
            return (201, new { id = (++_nextId).ToString(), purchaseId = purchase.Id, refCode = refCode, amount = amount });
        }

        /// <summary>
        /// The user and password of a Basic Authorization header, empty when there is none.
        /// </summary>
        private static string[] BasicCredentials(HttpListenerRequest request)
        {
            string auth = request.Headers["Authorization"] ?? string.Empty;
            if (!auth.StartsWith("Basic ")) return new[] { string.Empty, string.Empty };
            string pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6)));
            int colon = pair.IndexOf(':');
            return colon < 0 ? new[] { pair, string.Empty } : new[] { pair.Substring(0, colon), pair.Substring(colon + 1) };
        }

        private static string Field(Dictionary<string, object> values, string name)
        {
            return values.TryGetValue(name, out object value) ? value as string : null;
        }

        private static object Error(string message)
        {
            return new { message = message };
        }
        #endregion Helpers

        private class ReceivedRequest
        {
            public string Method { get; set; }
            public string Path { get; set; }
            public string Body { get; set; }
        }

        private class Purchase
        {
            public string Id { get; set; }
            public string RefCode { get; set; }
            public string Customer { get; set; }
            public decimal Amount { get; set; }
            public decimal Refunded { get; set; }
            public string Status { get; set; }
            public bool Answered { get; set; }
            public bool Paid { get; set; }
        }

        /// <summary>
        /// One provider's purchases and its customers' credit: every customer token starts with
        /// 1000.00, an approved purchase uses it, a refund or a void gives it back.
        /// </summary>
        private class PayLaterAccounts
        {
            private const decimal _startingCredit = 1000.00m;
            private readonly Dictionary<string, decimal> _credit = new Dictionary<string, decimal>();

            public List<Purchase> Purchases { get; } = new List<Purchase>();

            public Purchase Create(string id, string refCode, string customer, decimal amount, string pending)
            {
                Purchase purchase = new Purchase() { Id = id, RefCode = refCode, Customer = customer ?? string.Empty, Amount = amount, Status = pending };
                Purchases.Add(purchase);
                return purchase;
            }

            public Purchase Find(string id)
            {
                return Purchases.FirstOrDefault(p => p.Id == id);
            }

            /// <summary>
            /// The customer has answered by the first poll: approved when the credit left covers
            /// the amount, else declined.
            /// </summary>
            public void Answer(Purchase purchase, string approved, string declined)
            {
                if (purchase.Answered) return;
                purchase.Answered = true;
                decimal credit = Credit(purchase.Customer);
                purchase.Paid = credit >= purchase.Amount;
                if (purchase.Paid) _credit[purchase.Customer] = credit - purchase.Amount;
                purchase.Status = purchase.Paid ? approved : declined;
            }

            public void Cancel(Purchase purchase, string cancelled)
            {
                if (purchase.Paid) _credit[purchase.Customer] += purchase.Amount - purchase.Refunded;
                purchase.Paid = false;
                purchase.Answered = true;
                purchase.Status = cancelled;
            }

            /// <summary>
            /// False when the refunds would pass the paid amount, which is nothing unless approved.
            /// </summary>
            public bool Refund(Purchase purchase, decimal amount)
            {
                if (!purchase.Paid || purchase.Refunded + amount > purchase.Amount) return false;
                purchase.Refunded += amount;
                _credit[purchase.Customer] += amount;
                return true;
            }

            private decimal Credit(string customer)
            {
                return _credit.TryGetValue(customer, out decimal credit) ? credit : _startingCredit;
            }
        }
    }
}
