// Stand-in for LemonUI (SHVDN3 flavour): a game texture, drawn as a GTA.UI.Sprite of the stand-in.
using System.Drawing;
using GTA.UI;

namespace LemonUI.Elements
{
    /// <summary>A texture from a game texture dictionary.</summary>
    public class ScaledTexture
    {
        /// <summary>The texture <paramref name="texture"/> of the dictionary <paramref name="dictionary"/>.</summary>
        public ScaledTexture(string dictionary, string texture)
        {
            Dictionary = dictionary;
            Texture = texture;
        }

        /// <summary>The texture dictionary.</summary>
        public string Dictionary { get; set; }

        /// <summary>The texture name.</summary>
        public string Texture { get; set; }

        /// <summary>Size on the 1280x720 canvas.</summary>
        public SizeF Size { get; set; }

        internal void Draw(PointF position, SizeF size) => new Sprite(Dictionary, Texture, size, position).Draw();
    }
}
