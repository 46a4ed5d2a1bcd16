// Stand-in for RageCoop's client-side players and the script that runs the client on the game thread and closes
// its chat.
using System.Windows.Forms;
using GTA;
using GTA.Math;
using RageCoop.Client.Scripting;

namespace RageCoop.Client
{
    /// <summary>
    /// A player on the server.
    /// </summary>
    public class Player
    {
        public int ID { get; internal set; }
        public string Username { get; internal set; }
        /// <summary>
        /// The last reported position.
        /// </summary>
        public Vector3 Position { get; internal set; }
        /// <summary>
        /// Null until a remote player's first position comes; the local player's is its game character.
        /// </summary>
        public PlayerCharacter Character { get; internal set; }

        /// <summary>
        /// Moves the ped standing for a remote player, made at its first position.
        /// </summary>
        internal void Move(Vector3 position)
        {
            Position = position;
            if (Character == null)
            {
                Character = new PlayerCharacter { MainPed = World.CreatePed(new Model("mp_m_freemode_01"), position) };
            }
            Character.MainPed.Position = position;
        }
    }

    /// <summary>
    /// The character of a player.
    /// </summary>
    public class PlayerCharacter
    {
        public Ped MainPed { get; internal set; }
    }

    /// <summary>
    /// Runs the client: the host ticks it like the mod's script and gives it the keys, and Enter or Escape closes
    /// an open chat, as a chat box does.
    /// </summary>
    public class CoopClientScript : Script
    {
        public CoopClientScript()
        {
            Tick += (sender, e) => API.ProcessFrame();
            KeyDown += (sender, e) =>
            {
                if (API.IsChatFocused && (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape))
                {
                    API.ShowChatInterface(false);
                }
            };
        }
    }
}
