using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using FendaRix.Stubs;

namespace FendaRix.Example
{
    /// <summary>
    /// Does the COM client's part: creates the FendaRix class named by the first argument and
    /// calls, late bound, its method named by the second with the rest ("@path" stands for that
    /// file's text, true or false for a bool), then prints the returned string.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Example.exe CLASS METHOD [ARGUMENT ...]");
                return 1;
            }

            Route.Install(ConfigurationManager.AppSettings["ProviderServer"]);
            ProgIdActivation.Install();

            Type type = typeof(Lorneren).Assembly.GetType("FendaRix." + args[0], true);
            object[] arguments = args.Skip(2).Select(Argument).ToArray();
            object result = type.InvokeMember(args[1], BindingFlags.InvokeMethod, null, Activator.CreateInstance(type), arguments);
            Console.WriteLine(result);
            return 0;
        }

        private static object Argument(string text)
        {
            if (text == "true" || text == "false") return bool.Parse(text);
            return text.StartsWith("@") ? File.ReadAllText(text.Substring(1)) : text;
        }
    }
}
