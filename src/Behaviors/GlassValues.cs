/*
 * Holds per-element glass settings: an enabled flag, an overlay choice, a start offset, an overlay
 * rectangle and a storyboard. New instances start enabled, with the Dark overlay, a zero offset
 * and no storyboard.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media.Animation;

namespace IcarosUICore.Behaviors
{
    public class GlassValues
    {
        public bool Enabled { get; set; }
        public GlassOverlay Overlay { get; set; }
        public Point StartOffset { get; set; }
        public Rectangle OverlayHolder { get; set; }
        public Storyboard StartAnim { get; set; }

        public GlassValues()
        {
            Enabled = true;
            Overlay = GlassOverlay.Dark;
            StartOffset = new Point();
            OverlayHolder = null;
        }
    }
}
