// Stand-in for the game host's on-screen text API (not the real one): subtitles are printed,
// and drawn text is kept for the frame so the host can show it.
using System.Drawing;
using RDR2.Math;

namespace RDR2.UI
{
    public enum Alignment
    {
        Left,
        Center
    }

    public static class Screen
    {
        public static float ScaledWidth => 1280f;

        public static void PrintSubtitle(string text) => Host.Print("subtitle: " + text);

        /// <summary>A point within 50 of the player lands on screen; farther ones give PointF.Empty.</summary>
        public static PointF WorldToScreen(Vector3 position, bool scaled)
        {
            Vector3 player = Host.Player.Character.Position;
            if (position.DistanceTo(player) > 50f)
                return PointF.Empty;
            return new PointF(640f + (position.X - player.X) * 20f, 360f - (position.Z - player.Z) * 20f);
        }
    }

    public class TextElement
    {
        public TextElement(string caption, PointF position, float scale, Color color, Alignment alignment, bool shadow, bool outline)
        {
            Caption = caption;
            Position = position;
            Color = color;
        }

        public string Caption { get; set; }
        public PointF Position { get; set; }
        public Color Color { get; set; }

        public void Draw() => Host.Draw(Caption);

        public void ScaledDraw() => Host.Draw(Caption);
    }
}
