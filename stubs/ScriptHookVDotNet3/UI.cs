// Stand-in for the ScriptHookVDotNet v3 GTA.UI elements: each draw records one line in the stand-in's
// frame draw list (see StandIn.LastFrame), on the 1280x720 canvas.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace GTA.UI
{
    public enum Font
    {
        ChaletLondon = 0,
        HouseScript = 1,
        Monospace = 2,
        ChaletComprimeCologne = 4,
        Pricedown = 7,
    }

    public enum Alignment
    {
        Center = 0,
        Left = 1,
        Right = 2,
    }

    public enum ScreenEffect
    {
        MinigameTransitionIn = 50,
    }

    /// <summary>A drawable element.</summary>
    public interface IElement
    {
        bool Enabled { get; set; }
        Color Color { get; set; }
        PointF Position { get; set; }
        bool Centered { get; set; }
        void Draw();
        void Draw(SizeF offset);
        void ScaledDraw();
        void ScaledDraw(SizeF offset);
    }

    /// <summary>A line of text.</summary>
    public class TextElement : IElement
    {
        public TextElement(string caption, PointF position, float scale, Color color, Font font, Alignment alignment = Alignment.Left, bool shadow = false, bool outline = false)
        {
            Caption = caption;
            Position = position;
            Scale = scale;
            Color = color;
            Font = font;
            Alignment = alignment;
            Shadow = shadow;
            Outline = outline;
        }

        public bool Enabled { get; set; } = true;
        public Color Color { get; set; }
        public PointF Position { get; set; }
        public bool Centered { get => Alignment == Alignment.Center; set => Alignment = value ? Alignment.Center : Alignment.Left; }
        public string Caption { get; set; }
        public float Scale { get; set; }
        public Font Font { get; set; }
        public Alignment Alignment { get; set; }
        public bool Shadow { get; set; }
        public bool Outline { get; set; }
        public float WrapWidth { get; set; }

        /// <summary>Approximate drawn width of the longest line, in canvas units.</summary>
        public float Width => (Caption ?? "").Split('\n').Max(l => l.Length) * 18f * Scale * (Font == Font.ChaletComprimeCologne ? 0.8f : 1f);

        public void Draw() => Draw(SizeF.Empty);
        public void Draw(SizeF offset) => Render(offset, Screen.Width);
        public void ScaledDraw() => ScaledDraw(SizeF.Empty);
        public void ScaledDraw(SizeF offset) => Render(offset, Screen.ScaledWidth);

        /// <summary>
        /// Only the caption, position, scale and colour reach the draw list. Font, Alignment,
        /// Shadow, Outline and WrapWidth are stored but never applied, unlike SHVDN, where the game
        /// draws the text with all of them.
        /// </summary>
        private void Render(SizeF offset, float width)
        {
            if (Enabled)
                StandIn.Draw($"text \"{(Caption ?? "").Replace("\n", "\\n")}\" at {StandIn.N((Position.X + offset.Width) * Screen.Width / width)},{StandIn.N(Position.Y + offset.Height)} scale {Scale.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} {StandIn.C(Color)}");
        }
    }

    /// <summary>A rectangle that draws its items relative to its own position.</summary>
    public class ContainerElement : IElement
    {
        public ContainerElement(PointF position, SizeF size, Color color)
        {
            Position = position;
            Size = size;
            Color = color;
        }

        public bool Enabled { get; set; } = true;
        public Color Color { get; set; }
        public PointF Position { get; set; }
        public SizeF Size { get; set; }
        public bool Centered { get; set; }
        public List<IElement> Items { get; set; } = new List<IElement>();

        public void Draw() => Draw(SizeF.Empty);
        public void ScaledDraw() => ScaledDraw(SizeF.Empty);

        public void Draw(SizeF offset)
        {
            if (Render(offset, Screen.Width) is SizeF o)
                Items.ForEach(i => i.Draw(o));
        }

        public void ScaledDraw(SizeF offset)
        {
            if (Render(offset, Screen.ScaledWidth) is SizeF o)
                Items.ForEach(i => i.ScaledDraw(o));
        }

        /// <summary>Draws the rectangle; returns the items' offset, or null when disabled.</summary>
        private SizeF? Render(SizeF offset, float width)
        {
            if (!Enabled)
                return null;
            SizeF topLeft = offset + new SizeF(Position) - (Centered ? new SizeF(Size.Width / 2, Size.Height / 2) : SizeF.Empty);
            StandIn.Draw($"rect at {StandIn.N(topLeft.Width * Screen.Width / width)},{StandIn.N(topLeft.Height)} size {StandIn.N(Size.Width * Screen.Width / width)}x{StandIn.N(Size.Height)} {StandIn.C(Color)}");
            return topLeft;
        }
    }

    /// <summary>A texture from a game texture dictionary.</summary>
    public class Sprite : IElement
    {
        public Sprite(string textureDict, string textureName, SizeF size, PointF position, Color color = default, float rotation = 0f, bool centered = false)
        {
            Texture = textureDict + "/" + textureName;
            Size = size;
            Position = position;
            Color = color.IsEmpty ? Color.WhiteSmoke : color;
            Rotation = rotation;
            Centered = centered;
        }

        internal string Texture;
        public bool Enabled { get; set; } = true;
        public Color Color { get; set; }
        public PointF Position { get; set; }
        public SizeF Size { get; set; }
        public bool Centered { get; set; }
        public float Rotation { get; set; }

        public void Draw() => Draw(SizeF.Empty);
        public void Draw(SizeF offset) => Render(offset, Screen.Width);
        public void ScaledDraw() => ScaledDraw(SizeF.Empty);
        public void ScaledDraw(SizeF offset) => Render(offset, Screen.ScaledWidth);

        private void Render(SizeF offset, float width)
        {
            if (!Enabled)
                return;
            SizeF topLeft = offset + new SizeF(Position) - (Centered ? new SizeF(Size.Width / 2, Size.Height / 2) : SizeF.Empty);
            StandIn.Draw($"sprite {Texture} at {StandIn.N(topLeft.Width * Screen.Width / width)},{StandIn.N(topLeft.Height)} size {StandIn.N(Size.Width * Screen.Width / width)}x{StandIn.N(Size.Height)} {StandIn.C(Color)}" + (Rotation != 0 ? " rot " + StandIn.N(Rotation) : ""));
        }
    }

    /// <summary>A texture from an image file; the file must exist.</summary>
    public class CustomSprite : Sprite
    {
        public CustomSprite(string filename, SizeF size, PointF position, Color color = default, float rotation = 0f, bool centered = false)
            : base(null, null, size, position, color, rotation, centered)
        {
            Texture = filename.Replace('\\', '/');
            if (!File.Exists(Texture))
                throw new FileNotFoundException(filename);
        }
    }

    /// <summary>The screen; sizes are on the 1280x720 canvas.</summary>
    public static class Screen
    {
        public const float Width = 1280f;
        public const float Height = 720f;
        /// <summary>
        /// This stub fixes the resolution at 1920x1080, unlike SHVDN, which reports the game's
        /// actual resolution. ScaledWidth is therefore 720 * 1920 / 1080 = 1280, the same as Width,
        /// so ScaledDraw places every element exactly where Draw does.
        /// </summary>
        public static Size Resolution => new Size(1920, 1080);
        public static float ScaledWidth => Height * Resolution.Width / Resolution.Height;
        /// <summary>
        /// Both effect calls do nothing here, whereas SHVDN starts and stops a screen post-effect
        /// in the game.
        /// </summary>
        public static void StartEffect(ScreenEffect effect, int duration = 0, bool looped = false) { }
        public static void StopEffect(ScreenEffect effect) { }
    }

    public static class Notification
    {
        /// <summary>Prints "[ticker] message" to standard output.</summary>
        public static int PostTicker(string message, bool isImportant, bool cacheMessage = true)
        {
            Console.WriteLine("[ticker] " + message);
            return 0;
        }
    }

    public static class Hud
    {
        /// <summary>False in a frame where HIDE_HUD_AND_RADAR_THIS_FRAME was called.</summary>
        public static bool IsRadarVisible => !StandIn.HudHidden;
    }
}
