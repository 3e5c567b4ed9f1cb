// Stand-in for the network path to the providers' hosts, which this machine cannot reach: every
// scheme and host named by a URL constant of the FendaRix classes, test and live alike, is
// registered with WebRequest.RegisterPrefix and sent to the provider server at the same path, so
// the classes' own URLs and HttpWebRequest code stay untouched.
using System;
using System.Linq;
using System.Net;
using System.Reflection;

namespace FendaRix.Stubs
{
    public class Route : IWebRequestCreate
    {
        private readonly string _address;

        private Route(string address)
        {
            _address = address.TrimEnd('/');
        }

        public WebRequest Create(Uri uri)
        {
            return WebRequest.CreateDefault(new Uri(_address + uri.PathAndQuery));
        }

        /// <summary>
        /// Routes the hosts to the server at address, such as "http://127.0.0.1:5080".
        /// </summary>
        public static void Install(string address)
        {
            Route route = new Route(address);
            var hosts = typeof(Lorneren).Assembly.GetTypes()
                .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(f => f.IsLiteral && f.FieldType == typeof(string))
                .Select(f => (string)f.GetRawConstantValue())
                .Where(v => v.StartsWith("http://") || v.StartsWith("https://"))
                .Select(v => new Uri(v).GetLeftPart(UriPartial.Authority) + "/")
                .Distinct();

            foreach (string host in hosts)
            {
                WebRequest.RegisterPrefix(host, route);
            }
        }
    }
}
