/*
 * Reaches into the loaded ScriptHookVDotNet assembly by reflection to drive its script domain. It
 * loads, starts, aborts and instantiates scripts, reads the running-script and script-type
 * collections, forwards key events, reloads, and writes to the host console. SHVDNAssembly must be
 * assigned before the other members are useful; most of them look up a host type by name and
 * return null or do nothing when the assembly, type or member is missing, some after logging an
 * error. Most calls act on the domain from GetCurrentScriptDomain, which reads the static
 * CurrentDomain property on every call rather than caching it.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA;

namespace SoltaRex
{
    static public class SHVDNReflectionAccess
    {
        /// <summary>
        /// Must hold the host's loaded assembly before use; while it is null, every member except
        /// DoKeyboardMessage, which dereferences it directly, returns null or does nothing.
        /// </summary>
        public static System.Reflection.Assembly SHVDNAssembly;

        /// <summary>
        /// Re-read through reflection on each access rather than cached; null when the field cannot
        /// be found.
        /// </summary>
        public static SortedList<string, Tuple<string, Type>> ScriptTypes
        {
            get { return GetScriptTypes(); }
        }

        /// <summary>
        /// Reads the runningScripts field of whichever domain is current at the time of the call.
        /// </summary>
        public static List<Script> RunningScripts
        {
            get { return GetRunningScripts(GetCurrentScriptDomain()); }
        }

        public static void StartScript(string fileName)
        {
            Type type = SHVDNAssembly?.GetType("SHVDN.ScriptDomain");
            if (type == null)
                return;

            object currentDomain = GetCurrentScriptDomain();
            // The overload is pinned to a single string parameter, so a LoadAssembly with another
            // signature is not picked; if none matches, nothing happens and nothing is logged.
            MethodInfo method = type.GetMethod("LoadAssembly", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(string) }, null);

            if (method != null)
            {
                method.Invoke(currentDomain, new object[] { fileName });
            }
        }

        public static List<Script> GetRunningScripts(object domain)
        {
            Type type = SHVDNAssembly?.GetType("SHVDN.ScriptDomain");
            if (type == null)
                return null;

            // Matched by exact name among non-public instance members; a member with that name
            // that is not a field yields null, as does a missing one.
            MemberInfo mi = type.GetMembers(BindingFlags.Instance | BindingFlags.NonPublic).FirstOrDefault(x => x.Name == "runningScripts");
            if (mi == null)
                return null;

            FieldInfo fl = mi as FieldInfo;

            if (fl != null)
            {
                // The cast assumes the field holds a List<Script>; a value of another type throws
                // InvalidCastException.
                return (List<Script>)fl.GetValue(domain);
            }

            return null;
        }

        private static SortedList<string, Tuple<string, Type>> GetScriptTypes()
        {
            Type type = SHVDNAssembly?.GetType("SHVDN.ScriptDomain");
            if (type == null)
                return null;

            object currentDomain = GetCurrentScriptDomain();
            MemberInfo mi = type.GetMembers(BindingFlags.Instance | BindingFlags.NonPublic).FirstOrDefault(x => x.Name == "scriptTypes");
            if (mi == null)
                return null;

            FieldInfo fl = mi as FieldInfo;

            if (fl != null)
            {
                return (SortedList<string, Tuple<string, Type>>)fl.GetValue(currentDomain);
            }

            return null;
        }
        public static void AbortScript(Script script)
        {
            Type type = SHVDNAssembly?.GetType("SHVDN.ScriptDomain");
            if (type == null)
                return;

            object domain = GetCurrentScriptDomain();
            // Looked up as a public static method, so Invoke ignores the domain passed as its
            // target, and the script is the only argument.
            MethodInfo method = type.GetMethod("AbortScript", BindingFlags.Static | BindingFlags.Public);
            if (method != null)
            {
                method.Invoke(domain, new object[] { script });
            }
            else
            {
                Log.Error("AbortScript method not found on ScriptDomain");
            }
        }
        public static Script InstantiateScript(Type scriptType)
        {
            // Uses the domain current at the time of the call, which is null when the host type or
            // property is absent.
            return InstantiateScript(GetCurrentScriptDomain(), scriptType);
        }

        public static Script InstantiateScript(object domain, Type scriptType)
        {
            Type type = SHVDNAssembly?.GetType("SHVDN.ScriptDomain");
            if (type == null)
                return null;

            // Found by name alone, with no signature filter, and invoked with the type as its
            // single argument; null comes back when the method is missing.
            MethodInfo method = type.GetMethod("InstantiateScript", BindingFlags.Instance | BindingFlags.NonPublic);
            if (method != null)
            {
                return (Script)method.Invoke(domain, new object[] { scriptType });
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Forwards a key and its state to the domain's non-public DoKeyEvent. SHVDNAssembly must
        /// be non-null here, since it is used without a null check.
        /// </summary>
        public static void DoKeyboardMessage(Keys key, bool status)
        {
            Type type = SHVDNAssembly.GetType("SHVDN.ScriptDomain");
            if (type == null)
                return;

            MethodInfo method = type.GetMethod("DoKeyEvent", BindingFlags.Instance | BindingFlags.NonPublic);

            if (method != null)
            {
                method.Invoke(GetCurrentScriptDomain(), new object[] { key, status });
            }
        }
        /// <summary>
        /// Calls the host's public static Load with the path and returns whatever it yields, or
        /// null after logging when the method is missing.
        /// </summary>
        public static object Load(string path)
        {
            Type type = SHVDNAssembly?.GetType("SHVDN.ScriptDomain");
            if (type == null)
                return null;

            var method = type.GetMethod("Load", BindingFlags.Public | BindingFlags.Static);
            object result = null;
            if (method != null)
            {
                result = method.Invoke(null, new object[] { path });
            }
            else
            {
                Log.Error("Load method not found on ScriptDomain");
            }

            return result;
        }

        /// <summary>
        /// CurrentDomain is static, so it is read with a null target; the result is null when the
        /// assembly, type or property is absent.
        /// </summary>
        public static object GetCurrentScriptDomain()
        {
            var type = SHVDNAssembly?.GetType("SHVDN.ScriptDomain");
            PropertyInfo prop = type?.GetProperty("CurrentDomain");
            if (prop == null)
                return null;

            return prop.GetValue(null);
        }
        /// <summary>
        /// Unloads the current domain through the host's static Unload; does nothing while the
        /// assembly or the type is absent.
        /// </summary>
        public static void Unload()
        {
            Type type = SHVDNAssembly?.GetType("SHVDN.ScriptDomain");
            if (type == null)
                return;

            // The domain is fetched first and handed to the static Unload as its argument, not as
            // the call target.
            object domain = GetCurrentScriptDomain();
            MethodInfo method = type.GetMethod("Unload", BindingFlags.Static | BindingFlags.Public);
            if (method != null)
            {
                method.Invoke(null, new object[] { domain });
            }
            else
            {
                Log.Error("Unload method not found on ScriptDomain");
            }
        }
        public static void Start()
        {
            Type type = SHVDNAssembly?.GetType("SHVDN.ScriptDomain");
            if (type == null)
                return;

            object domain = GetCurrentScriptDomain();
            // A public instance method with no parameters, called on the current domain.
            MethodInfo method = type.GetMethod("Start", BindingFlags.Instance | BindingFlags.Public);
            if (method != null)
            {
                method.Invoke(domain, null);
            }
            else
            {
                Log.Error("Start method not found on ScriptDomain");
            }
        }
        public static void Abort()
        {
            Type type = SHVDNAssembly?.GetType("SHVDN.ScriptDomain");
            if (type == null)
                return;

            object domain = GetCurrentScriptDomain();
            // A public instance method with no parameters, called on the current domain, like
            // Start.
            MethodInfo method = type.GetMethod("Abort", BindingFlags.Instance | BindingFlags.Public);
            if (method != null)
            {
                method.Invoke(domain, null);
            }
            else
            {
                Log.Error("Abort method not found on ScriptDomain");
            }
        }
        public static AppDomain GetAppDomain()
        {
            Type type = SHVDNAssembly?.GetType("SHVDN.ScriptDomain");
            if (type == null)
                return null;

            object domain = GetCurrentScriptDomain();
            // GetProperty without binding flags finds only public members; the value is read from
            // the current domain.
            PropertyInfo property = type.GetProperty("AppDomain");
            if (property != null)
            {
                return (AppDomain)property.GetValue(domain);
            }
            return null;
        }
        public static void Reload()
        {
            // Unlike the other calls, this one targets SHVDN.ScriptHookVDotNet and needs no
            // domain, because Reload is invoked as a static method.
            Type type = SHVDNAssembly?.GetType("SHVDN.ScriptHookVDotNet");
            if (type == null)
                return;

            MethodInfo method = type.GetMethod("Reload", BindingFlags.Static | BindingFlags.Public);
            if (method != null)
            {
                method.Invoke(null, null);
            }
            else
            {
                Log.Error("Reload method not found on ScriptHookVDotNet");
            }
        }

        /// <summary>
        /// Prints to the host console. The console object comes from the current AppDomain's data
        /// slot named Console, and the log level picks the print method.
        /// </summary>
        public static void LogToSHVDNConsole(Log.LogLevels level, string message)
        {
            Type type = SHVDNAssembly?.GetType("SHVDN.Console");
            if (type == null)
                return;

            AppDomain ad = GetAppDomain();
            if (ad == null)
                return;

            // Passed below as the call target of the chosen print method.
            object console = ad.GetData("Console");

            string method_name;
            // Warning maps to PrintWarning, Error and Fatal map to PrintError, and Information,
            // Debug, Verbose and any other level map to PrintInfo.
            switch (level)
            {
                case Log.LogLevels.Information:
                    {
                        method_name = "PrintInfo";
                        break;
                    }
                case Log.LogLevels.Warning:
                    {
                        method_name = "PrintWarning";
                        break;
                    }
                case Log.LogLevels.Fatal:
                case Log.LogLevels.Error:
                    {
                        method_name = "PrintError";
                        break;
                    }
                case Log.LogLevels.Debug:
                case Log.LogLevels.Verbose:
                    {
                        method_name = "PrintInfo";
                        break;
                    }
                default: method_name = "PrintInfo"; break;
            }

            // Accepts only a public method taking exactly one string; when none is found, an error
            // is logged instead of printing the message.
            MethodInfo method = type.GetMethod(method_name, new Type[] { typeof(string) });

            if (method != null)
            {
                method.Invoke(console, new object[] { message });
            }
            else
            {
                Log.Error($"{method_name} method not found on Console");
            }
        }
    }
}
