using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System;
using System.Drawing;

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

        /// <summary>
        /// Draws the sprite at a point of the world, as a name tag is drawn: full size at the
        /// camera, shrinking with the camera's distance to nothing at 40 m.
        /// </summary>
        public static void WorldScaledDraw(this Sprite sprite, Vector3 position)
        {
            Function.Call(Hash.SET_DRAW_ORIGIN, position.X, position.Y, position.Z, 0);

            float scale = Math.Max(0, 1 - GameplayCamera.Position.DistanceTo(position) / 40f);
            SizeF size = sprite.Size;
            PointF offset = sprite.Position;
            sprite.Size = new SizeF(size.Width * scale, size.Height * scale);
            sprite.Position = new PointF(offset.X * scale, offset.Y * scale);
            sprite.Draw();
            sprite.Size = size;
            sprite.Position = offset;

            Function.Call(Hash.CLEAR_DRAW_ORIGIN);
        }
    }
}
