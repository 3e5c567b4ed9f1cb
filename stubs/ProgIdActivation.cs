// Stand-in for COM registration and activation by ProgID, which Mono lacks (its
// Type.GetTypeFromProgID throws NotImplementedException): Install writes the gateway's ProgID key
// under Registry.ClassesRoot, as registration would, and patches Type.GetTypeFromProgID(string)
// with Harmony to return the loaded class whose [ProgId] matches, ignoring case, since Mono
// lowercases registry key names.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using Microsoft.Win32;

namespace FendaRix.Stubs
{
    public static class ProgIdActivation
    {
        public static void Install()
        {
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(typeof(Gateway).GetCustomAttribute<ProgIdAttribute>().Value))
            {
                key.SetValue(string.Empty, typeof(Gateway).FullName);
            }

            MethodInfo original = typeof(Type).GetMethod(nameof(Type.GetTypeFromProgID), new[] { typeof(string) });
            new Harmony("FendaRix.Stubs.ProgIdActivation").Patch(original, prefix: new HarmonyMethod(typeof(ProgIdActivation), nameof(GetTypeFromProgID)));
        }

        /// <summary>
        /// Harmony prefix: sets the result and skips the original.
        /// </summary>
        private static bool GetTypeFromProgID(string __0, ref Type __result)
        {
            __result = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(LoadedTypes)
                .FirstOrDefault(t => string.Equals(t.GetCustomAttribute<ProgIdAttribute>()?.Value, __0, StringComparison.OrdinalIgnoreCase));
            return false;
        }

        private static Type[] LoadedTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null).ToArray();
            }
        }
    }
}
