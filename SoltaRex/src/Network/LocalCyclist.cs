/*
 * Presents the local rider as a Cyclist so it can be ranked beside remote riders: identity comes
 * from the game player and Config, and live power, speed, cadence and distance come from
 * DataTransceiver on every read.
 */
using System.Drawing;
using GTA;
using GTA.Math;

namespace SoltaRex.Network
{
    internal class LocalCyclist : Cyclist
    {
        internal LocalCyclist(int id)
        {
            Id = id;
            Ped = Game.Player.Character;
        }

        internal override string Name => Game.Player.Name;
        internal override float Weight => Config.UserWeight;
        internal override ushort FTP => (ushort)Config.UserFTP;
        /// <summary>
        /// A Power_w of -1 is reported as 0 watts, and WattPerKg below applies the same rule.
        /// </summary>
        internal override ushort Power => (ushort)(DataTransceiver.Power_w == -1 ? 0 : DataTransceiver.Power_w);
        internal override float WattPerKg => DataTransceiver.Power_w == -1? 0 : DataTransceiver.Power_w / Config.UserWeight;
        internal override float Speed => DataTransceiver.Speed_ms;
        internal override byte Cadence => DataTransceiver.Cadence_rpm;
        internal override float Distance => DataTransceiver.TotalDistance_m;
        internal override Color Color => Color.LightGray;
        internal override byte EnergyPct => 255;

        /// <summary>
        /// The local rider is the reference point, so its gap to itself is zero.
        /// </summary>
        internal override float DistanceToPlayer()
        {
            return 0;
        }

        internal override void Update(Vector3 playerPosition)
        {
            // we do not need any GFX here
        }
    }
}
