/*
 * Sends a JSON order by HTTP POST with Basic authentication to one of two fixed endpoints and
 * returns the response body as a string. Any exception becomes a message string, so COM callers
 * always get text back.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace FendaRix
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("FD0C00D0-AB15-4E7A-A6D7-D741137B168E")]
    public class Lorneren : IComLornerenInterface
    {
        const string apiUrlProd = "https://api.dealer-orders.example/dealer/orders";
        const string apiUrlTest = "https://apitest.dealer-orders.example/dealer/orders";

        public Lorneren()
        {
        }

        public string ProcessPo(string userName, string password, string json, bool test = true)
        {
            try
            {
                // The header value is Base64 of the UTF-8 string "user:password". For user a and
                // password b, that is "YTpi".
                byte[] cred = Encoding.UTF8.GetBytes(string.Format("{0}:{1}", userName, password));
                string authHeader = string.Format("Basic {0}", Convert.ToBase64String(cred));

                string url = test ? apiUrlTest : apiUrlProd;

                var httpReq = (HttpWebRequest)WebRequest.Create(url);
                httpReq.PreAuthenticate = true;
                httpReq.Headers[HttpRequestHeader.Authorization] = authHeader;
                httpReq.ContentType = "application/json";
                // This uses the byte count, not the character count, to match what the default
                // UTF-8 StreamWriter below writes.
                httpReq.ContentLength = Encoding.UTF8.GetByteCount(json);
                httpReq.Method = "POST";

                using (var streamWriter = new StreamWriter(httpReq.GetRequestStream()))
                {
                    streamWriter.Write(json);
                }

                // Error statuses throw WebException here, so they end up in the catch block.
                var httpRes = (HttpWebResponse)httpReq.GetResponse();

                string responseText = string.Empty;

                using (var streamReader = new StreamReader(httpRes.GetResponseStream()))
                {
                    responseText = streamReader.ReadToEnd();
                }
                return responseText;
            }
            catch (Exception ex)
            {
                // Callers must tell a failure from a response body by this prefix.
                return string.Format("An error has occured : {0}", ex.Message);
            }
        }
    }
}
