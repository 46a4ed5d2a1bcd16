// Types shared by the multiplayer messages' senders and readers.
using System;

namespace SoltaRex.Network.Types
{
    /// <summary>
    /// Bits of UserMetricsMessage.ConfigFlags: what helps the rider along.
    /// </summary>
    [Flags]
    internal enum BotDifficultyModifiers : byte
    {
        Workout = 1,
        AutoPilot = 2,
        AvoidObstacles = 4,
    }
}
