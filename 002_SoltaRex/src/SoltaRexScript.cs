// SoltaRexScript: the mod's start. The script host instantiates it; it creates the mod's parts and
// wires every hook that nothing else calls.
using System;
using System.Linq;
using GTA;

namespace SoltaRex
{
    /// <summary>
    /// The script class that the host loads. Everything the mod does starts from here.
    /// </summary>
    public class SoltaRexScript : Script
    {
        /// <summary>
        /// Rockstar ID of the local player, read once at start.
        /// </summary>
        public static string CurrentPlayerRockstarID { get; private set; }

        public SoltaRexScript()
        {
            SHVDNReflectionAccess.SHVDNAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "ScriptHookVDotNet");
            Log.LogLevel = Config.LogLevel;
            Log.Information($"SoltaRex {Config.ModVersion} starting");
            CurrentPlayerRockstarID = Game.Player.GetRockstarId();

            Tick += OnTick;
            Aborted += OnAborted;
        }

        private void OnTick(object sender, EventArgs e)
        {
            Timer.Update();
        }

        private void OnAborted(object sender, EventArgs e)
        {
            Log.Information("SoltaRex stopped");
            Log.Close();
        }
    }
}
