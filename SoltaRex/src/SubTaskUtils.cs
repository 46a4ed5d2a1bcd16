// SubTaskUtils: asks the game whether one of a ped's tasks is running.
using GTA;
using GTA.Native;

namespace SoltaRex
{
    internal static class SubTaskUtils
    {
        /// <summary>
        /// The game's task indexes.
        /// </summary>
        internal enum SubTask
        {
            /// <summary>
            /// Drives a vehicle; a running Task.DriveTo has it active.
            /// </summary>
            CTaskControlVehicle = 169,
        }

        /// <summary>
        /// Whether the task is active on the ped.
        /// </summary>
        internal static bool IsSubTaskActive(Ped ped, SubTask task)
        {
            return Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, ped, (int)task);
        }
    }
}
