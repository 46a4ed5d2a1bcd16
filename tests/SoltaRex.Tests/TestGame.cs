// Test set-up: every test runs in the game folder (002_SoltaRex), as the mod does under the host.
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace SoltaRex.Tests
{
    internal static class TestGame
    {
        [ModuleInitializer]
        internal static void Init()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "002_SoltaRex")))
                dir = Path.GetDirectoryName(dir);
            Environment.CurrentDirectory = Path.Combine(dir, "002_SoltaRex");
        }
    }
}
