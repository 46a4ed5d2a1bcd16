// Stand-in for LemonUI (SHVDN3 flavour): the big centred message, drawn as texts of the GTA.UI stand-in.
using System.Drawing;
using GTA.UI;
using Font = GTA.UI.Font;

namespace LemonUI.Scaleform
{
    /// <summary>The look of a big message.</summary>
    public enum MessageType
    {
        Customizable,
        MissionPassedOldGen,
    }

    /// <summary>A big message in the middle of the screen.</summary>
    public class BigMessage
    {
        /// <summary>A message with a title only.</summary>
        public BigMessage(string title) : this(title, "")
        {
        }

        /// <summary>A message with a title and a smaller text under it.</summary>
        public BigMessage(string title, string message)
        {
            Title = title;
            Message = message;
        }

        /// <summary>Whether Draw shows it.</summary>
        public bool Visible { get; set; }

        /// <summary>The large text.</summary>
        public string Title { get; set; }

        /// <summary>The smaller text.</summary>
        public string Message { get; set; }

        /// <summary>The look; a mission-passed title is gold.</summary>
        public MessageType Type { get; set; }

        /// <summary>Draws the title and message when visible.</summary>
        public void Draw()
        {
            if (!Visible)
                return;
            string title = Title, message = Message;
            if (!string.IsNullOrEmpty(title))
                new TextElement(title, new PointF(640, 200), 1.2f, Type == MessageType.MissionPassedOldGen ? Color.Gold : Color.White, Font.Pricedown, Alignment.Center, true).Draw();
            if (!string.IsNullOrEmpty(message))
                new TextElement(message, new PointF(640, 290), 0.5f, Color.White, Font.ChaletLondon, Alignment.Center, true).Draw();
        }
    }
}
