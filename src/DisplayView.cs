/*
 * The display view a DisplayViewOverlayWindow lays its tiles over: its video panel and the panel's
 * rendering target. RenderingTarget is a stand-in for the video renderer, which is not rebuilt: it
 * records and logs the tile it is told is maximised.
 */
using Ion.Framework;
using Ion.Framework.Logging;

namespace VelmeRio
{
    public class DisplayView
    {
        public VideoPanel VideoPanel { get; } = new VideoPanel();
    } // End-of DisplayView class.

    public class VideoPanel
    {
        public RenderingTarget RenderingTarget { get; } = new RenderingTarget();
    } // End-of VideoPanel class.

    /// <summary>
    /// Stand-in for the renderer that draws the tiles' video.
    /// </summary>
    public class RenderingTarget
    {
        public int MaximisedTile { get; private set; } = -1;        // Zero-based tile number, -1 for none.

        public void SetMaximisedTile(int tileNum)
        {
            MaximisedTile = tileNum;
            ShellContext.GetInstance().Logger.Log(TraceModule.Display, TraceLevel.Notice,
                string.Format(" RenderingTarget: maximised tile {0}.", tileNum));
        } // End-of SetMaximisedTile().
    } // End-of RenderingTarget class.

} // End-of VelmeRio namespace.
