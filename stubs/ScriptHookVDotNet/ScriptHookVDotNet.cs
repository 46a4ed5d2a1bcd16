// Stand-in for the ScriptHookVDotNet script host program. Run from the game folder: it loads every GTA.Script
// class from Scripts/*.dll, runs frames on the main thread and reads one command a line on standard input:
// tick N, key NAME [down|up], control NAME, cursor X Y, text STRING, grade PERCENT, screen, quit.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GTA;

namespace SHVDN
{
    /// <summary>The host console: prints "[INFO] ..." lines to standard output and, time-stamped, to ScriptHookVDotNet.log.</summary>
    public class Console
    {
        private readonly string logFile = Path.GetFullPath("ScriptHookVDotNet.log");

        public Console()
        {
            File.WriteAllText(logFile, "");
        }

        internal static Console Instance => (Console)AppDomain.CurrentDomain.GetData("Console");

        public void PrintInfo(string msg) => Print("[INFO] " + msg);
        public void PrintWarning(string msg) => Print("[WARNING] " + msg);
        public void PrintError(string msg) => Print("[ERROR] " + msg);

        private void Print(string line)
        {
            lock (logFile)
            {
                System.Console.WriteLine(line);
                // Shared, so that a second host in the same game folder and the mod's log copy can open it too.
                // Under Mono a copy of the file blocks writers while it runs: wait for it, and after a second
                // leave the line out of the file rather than fail.
                for (int attempt = 0; attempt < 100; attempt++)
                {
                    try
                    {
                        using (var writer = new StreamWriter(new FileStream(logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                            writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] {line}");
                        break;
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(10);
                    }
                }
            }
        }
    }

    /// <summary>The loaded scripts; they share the host's AppDomain.</summary>
    public class ScriptDomain
    {
        private readonly List<Script> runningScripts = new List<Script>();
        private readonly SortedList<string, Tuple<string, Type>> scriptTypes = new SortedList<string, Tuple<string, Type>>();
        private readonly Dictionary<Script, int> lastTicks = new Dictionary<Script, int>();

        public static ScriptDomain CurrentDomain { get; private set; }

        public AppDomain AppDomain => AppDomain.CurrentDomain;

        /// <summary>Makes a domain current and loads the script types of every dll in the folder.</summary>
        public static ScriptDomain Load(string path)
        {
            ScriptDomain domain = new ScriptDomain();
            CurrentDomain = domain;
            if (Directory.Exists(path))
                foreach (string file in Directory.GetFiles(path, "*.dll").OrderBy(f => f))
                    domain.LoadAssembly(file);
            return domain;
        }

        public static void Unload(ScriptDomain domain)
        {
            domain.Abort();
            if (CurrentDomain == domain)
                CurrentDomain = null;
        }

        public static void AbortScript(Script script) => CurrentDomain?.Stop(script);

        /// <summary>Instantiates every loaded script type.</summary>
        public void Start()
        {
            foreach (Tuple<string, Type> scriptType in scriptTypes.Values.ToList())
                InstantiateScript(scriptType.Item2);
        }

        /// <summary>Aborts every running script.</summary>
        public void Abort()
        {
            foreach (Script script in runningScripts.ToArray())
                Stop(script);
        }

        /// <summary>Registers the dll's script types; an assembly already loaded by name is reused, so the API is shared.</summary>
        internal bool LoadAssembly(string filename)
        {
            Type[] types;
            try
            {
                string name = AssemblyName.GetAssemblyName(filename).Name;
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(filename);
                types = assembly.GetTypes().Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(Script))).ToArray();
            }
            catch (BadImageFormatException)
            {
                return false;
            }
            catch (Exception ex)
            {
                Console.Instance.PrintError($"Unable to load {Path.GetFileName(filename)}: {ex.Message}");
                return false;
            }
            foreach (Type type in types)
                scriptTypes[type.FullName] = Tuple.Create(filename, type);
            if (types.Length > 0)
                Console.Instance.PrintInfo($"Found {types.Length} script(s) in {Path.GetFileName(filename)}");
            return types.Length > 0;
        }

        /// <summary>Creates the script and adds it to the running scripts; null when its constructor throws.</summary>
        internal Script InstantiateScript(Type scriptType)
        {
            try
            {
                Script script = (Script)Activator.CreateInstance(scriptType);
                runningScripts.Add(script);
                Console.Instance.PrintInfo("Started script " + scriptType.FullName);
                return script;
            }
            catch (Exception ex)
            {
                Console.Instance.PrintError($"Failed to instantiate script {scriptType.FullName}: {(ex as TargetInvocationException)?.InnerException ?? ex}");
                return null;
            }
        }

        internal void DoKeyEvent(Keys keys, bool status)
        {
            KeyEventArgs e = new KeyEventArgs(keys);
            foreach (Script script in runningScripts.ToArray())
                Run(script, () => script.RaiseKey(e, status));
        }

        /// <summary>Raises Tick on each script whose Interval has passed.</summary>
        internal void DoTick()
        {
            foreach (Script script in runningScripts.ToArray())
            {
                if (lastTicks.TryGetValue(script, out int last) && Game.GameTime - last < script.Interval)
                    continue;
                lastTicks[script] = Game.GameTime;
                Run(script, script.RaiseTick);
            }
        }

        /// <summary>An exception escaping a script prints the error and aborts that script.</summary>
        private void Run(Script script, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.Instance.PrintError($"An exception was thrown while executing the script {script.GetType().FullName}: {ex}");
                Stop(script);
            }
        }

        private void Stop(Script script)
        {
            if (!runningScripts.Remove(script))
                return;
            lastTicks.Remove(script);
            try
            {
                script.RaiseAborted();
            }
            catch (Exception ex)
            {
                Console.Instance.PrintError($"An exception was thrown while aborting the script {script.GetType().FullName}: {ex}");
            }
            Console.Instance.PrintInfo("Aborted script " + script.GetType().FullName);
        }
    }

    /// <summary>The host program.</summary>
    public static class ScriptHookVDotNet
    {
        private static readonly string scriptsPath = Path.GetFullPath("Scripts");

        /// <summary>Aborts the scripts, loads Scripts/ again and starts them.</summary>
        public static void Reload()
        {
            if (ScriptDomain.CurrentDomain != null)
                ScriptDomain.Unload(ScriptDomain.CurrentDomain);
            ScriptDomain.Load(scriptsPath).Start();
        }

        public static void Main()
        {
            AppDomain.CurrentDomain.SetData("Console", new Console());
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            ScriptDomain.Load(scriptsPath).Start();
            string line;
            while ((line = System.Console.ReadLine()) != null && Command(line.Trim()))
            {
            }
            ScriptDomain.CurrentDomain?.Abort();
        }

        /// <summary>Runs one command; false on quit.</summary>
        private static bool Command(string line)
        {
            string[] words = line.Split(new[] { ' ' }, 2);
            string arg = words.Length > 1 ? words[1].Trim() : "";
            try
            {
                switch (words[0])
                {
                    case "tick":
                        Frames(int.Parse(arg, CultureInfo.InvariantCulture));
                        break;
                    case "key":
                        string[] parts = arg.Split(' ');
                        Keys key = (Keys)Enum.Parse(typeof(Keys), parts[0], true);
                        if (parts.Length == 1 || parts[1] == "down")
                            ScriptDomain.CurrentDomain?.DoKeyEvent(key, true);
                        if (parts.Length == 1 || parts[1] == "up")
                            ScriptDomain.CurrentDomain?.DoKeyEvent(key, false);
                        break;
                    case "control":
                        StandIn.PressControl((GTA.Control)Enum.Parse(typeof(GTA.Control), arg, true));
                        break;
                    case "cursor":
                        string[] xy = arg.Split(' ');
                        StandIn.Cursor = new System.Drawing.PointF(float.Parse(xy[0], CultureInfo.InvariantCulture) / 1280f, float.Parse(xy[1], CultureInfo.InvariantCulture) / 720f);
                        break;
                    case "text":
                        StandIn.QueueUserInput(arg);
                        break;
                    case "grade":
                        StandIn.Grade = float.Parse(arg, CultureInfo.InvariantCulture);
                        break;
                    case "screen":
                        foreach (string element in StandIn.LastFrame)
                            System.Console.WriteLine(element);
                        break;
                    case "quit":
                        return false;
                    case "":
                        break;
                    default:
                        Console.Instance.PrintError("Unknown command: " + line);
                        break;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                Console.Instance.PrintError($"Bad command \"{line}\": {ex.Message}");
            }
            return true;
        }

        /// <summary>Runs frames of about 33 ms of real time each; dt is the measured frame time.</summary>
        private static void Frames(int count)
        {
            Stopwatch clock = Stopwatch.StartNew();
            double last = -0.033;
            for (int i = 0; i < count; i++)
            {
                double start = clock.Elapsed.TotalSeconds;
                StandIn.BeginFrame((float)(start - last));
                last = start;
                ScriptDomain.CurrentDomain?.DoTick();
                StandIn.EndFrame();
                int rest = 33 - (int)((clock.Elapsed.TotalSeconds - start) * 1000);
                if (rest > 0)
                    Thread.Sleep(rest);
            }
        }

        /// <summary>Resolves a dependency from the loaded assemblies, then from Scripts/.</summary>
        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            string file = Path.Combine(scriptsPath, name + ".dll");
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? (File.Exists(file) ? Assembly.LoadFrom(file) : null);
        }
    }
}
