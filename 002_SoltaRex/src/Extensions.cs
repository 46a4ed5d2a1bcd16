using GTA;
using GTA.Native;
using System;

namespace SoltaRex
{
    public static class Extensions
    {
        public static unsafe string GetRockstarId(this Player player)
        {
            // This placeholder is returned for a null player or when the native call throws.
            string rockstarId = "**Invalid**";
            if (player != null)
            {
                try
                {
                    long id;
                    rockstarId = Function.Call<string>(Hash.NETWORK_GET_PLAYER_ACCOUNT_ID, player, (void*)&id);
                }
                catch (Exception ex)
                {
                    SoltaRex.Log.Error($"GetRockstarId Error : {ex}");
                }
            }

            return rockstarId;
        }
    }
}
