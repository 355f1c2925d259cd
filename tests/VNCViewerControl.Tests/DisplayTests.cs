/*
 * Checks how the control connects to a server, lays out and repaints its picture, and reports
 * disconnection and failure through OnStatusCallback, which ViewerForm records as "status:
 * reason". Tests against the Xvnc display change its desktop with xsetroot or xrandr and compare
 * pixels within a tolerance. Tests against Peer send exact rectangles and compare exact colours.
 */
using System.Drawing;
using System.Windows.Forms;

using Xunit;

namespace EldaLio.VNCViewerControl.Tests
{
    /// <summary>
    /// Connecting, showing and updating the desktop, disconnecting, and the server's resizes.
    /// </summary>
    public class DisplayTests
    {
        [Fact]
        public void ShowsTheDesktopAndFollowsItsChanges()
        {
            Xvnc.Run("xsetroot", "-solid red");
            using (ViewerForm viewer = new ViewerForm())
            {
                // The display, such as ":1", names no host, so localhost is used.
                viewer.Control.Connect(Xvnc.Display);
                // Near compares within 16 a channel by default.
                Assert.True(viewer.Wait(() => viewer.Picture != null && Xvnc.Near(viewer.Pixel(100, 100), Color.Red)));
                Xvnc.Run("xsetroot", "-solid blue");
                Assert.True(viewer.Wait(() => Xvnc.Near(viewer.Pixel(100, 100), Color.Blue)));
            }
        }

        [Fact]
        public void CentresTheDesktopWhenItFitsAndScalesItWhenNot()
        {
            using (ViewerForm viewer = ViewerForm.Connected(Xvnc.Display))
            {
                // The 800x600 desktop fits the 1000x700 client area, so it sits unscaled at ((1000
                // - 800) / 2, (700 - 600) / 2) = (100, 50).
                Assert.Equal(new Rectangle(100, 50, 800, 600), viewer.Picture.Bounds);
                Assert.Equal(PictureBoxSizeMode.Normal, viewer.Picture.SizeMode);

                // A ResizeTimeout delays the new layout until the resizing pauses.
                viewer.Control.ResizeTimeout = 300;
                viewer.Form.ClientSize = new Size(400, 400);
                // 100 ms is within the 300 ms timeout, so the layout and the size below are still
                // the old ones.
                viewer.Pump(100);
                Assert.Equal(new Size(800, 600), viewer.Control.ServerDesktopDisplaySize);
                // Scaled to the 400 width, the desktop is 600 * 400 / 800 = 300 high, centred at
                // (400 - 300) / 2 = 50.
                Assert.True(viewer.Wait(() => viewer.Picture.Bounds == new Rectangle(0, 50, 400, 300)));
                Assert.Equal(PictureBoxSizeMode.Zoom, viewer.Picture.SizeMode);
                // ServerDesktopDisplaySize reports the size shown, not the server's.
                Assert.Equal(new Size(400, 300), viewer.Control.ServerDesktopDisplaySize);
            }
        }

        [Fact]
        public void DrawsRawCopiedAndFilledRectangles()
        {
            using (Peer peer = new Peer(40, 30))
            using (ViewerForm viewer = ViewerForm.Connected(peer.Name))
            {
                // The subrectangle is relative, so blue lands at (10..11, 2..3); the copy puts red
                // at (20..23, 10..13).
                peer.Update(Peer.Raw(new Rectangle(0, 0, 4, 4), Color.Red),
                            Peer.Fill(new Rectangle(8, 0, 8, 8), Color.Lime, new Rectangle(2, 2, 2, 2), Color.Blue),
                            Peer.Copy(new Rectangle(20, 10, 4, 4), new Point(0, 0)));
                // This waits on the copy's last pixel, the last rectangle of the update.
                Assert.True(viewer.Wait(() => viewer.Pixel(23, 13).ToArgb() == Color.Red.ToArgb()));
                Assert.Equal(Color.Red.ToArgb(), viewer.Pixel(3, 3).ToArgb());
                Assert.Equal(Color.Lime.ToArgb(), viewer.Pixel(8, 0).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), viewer.Pixel(11, 3).ToArgb());
                Assert.Equal(Color.Lime.ToArgb(), viewer.Pixel(12, 4).ToArgb());
                // Just outside the copy nothing was drawn, so the pixel stays black.
                Assert.Equal(Color.Black.ToArgb(), viewer.Pixel(24, 14).ToArgb());
            }
        }

        [Fact]
        public void DisconnectingRemovesThePictureAndIsReported()
        {
            using (Peer peer = new Peer())
            using (ViewerForm viewer = ViewerForm.Connected(peer.Name))
            {
                viewer.Control.Disconnect();
                // Statuses hold "status: reason", so this matches status Disconnected with reason
                // Stopped.
                Assert.True(viewer.Wait(() => viewer.Picture == null && viewer.HasStatus("Disconnected: Stopped")));

                // The server ending the session is reported too.
                using (Peer other = new Peer())
                {
                    viewer.Control.Connect(other.Name);
                    Assert.True(viewer.Wait(() => viewer.Picture != null));
                    // Disposing Peer stops its listener and closes the session's stream.
                    other.Dispose();
                    Assert.True(viewer.Wait(() => viewer.Picture == null && viewer.HasStatus("closed the connection")));
                }
            }
        }

        [Fact]
        public void ReportsWhyAConnectionFails()
        {
            using (Peer peer = new Peer(refusal: "Too many clients"))
            using (ViewerForm viewer = new ViewerForm())
            {
                // Nothing listens on port 1, so the connection is refused.
                viewer.Control.Connect("localhost::1");
                Assert.True(viewer.Wait(() => viewer.HasStatus("Disconnected: Connection refused")));
                // This Peer answers the version with zero security types and the refusal text,
                // which becomes the status reason.
                viewer.Control.Connect(peer.Name);
                Assert.True(viewer.Wait(() => viewer.HasStatus("Disconnected: Too many clients")));
                Assert.Null(viewer.Picture);
            }
        }

        [Fact]
        public void FollowsTheServersDesktopSize()
        {
            Xvnc.Run("xsetroot", "-solid \"#00FF00\"");
            // The larger form fits the 1024x768 desktop as well as the 800x600 one.
            using (ViewerForm viewer = ViewerForm.Connected(Xvnc.Display, 1100, 850))
            {
                Assert.True(viewer.Wait(() => Xvnc.Near(viewer.Pixel(700, 500), Color.Lime)));
                try
                {
                    Xvnc.Run("xrandr", "-s 1024x768");
                    Assert.True(viewer.Wait(() => viewer.Control.ServerDesktopDisplaySize == new Size(1024, 768)));
                    // (1000, 700) lies only inside the larger desktop, so a lime pixel there shows
                    // the picture was resized and refilled.
                    Assert.True(viewer.Wait(() => Xvnc.Near(viewer.Pixel(1000, 700), Color.Lime)));
                }
                finally
                {
                    // Restoring 800x600 even on failure keeps the size that other Xvnc tests, such
                    // as the centring one, expect.
                    Xvnc.Run("xrandr", "-s 800x600");
                }
                Assert.True(viewer.Wait(() => viewer.Control.ServerDesktopDisplaySize == new Size(800, 600)));
            }
        }

        [Fact]
        public void DisabledUpdatesLeaveThePictureUntilItIsRefreshed()
        {
            Xvnc.Run("xsetroot", "-solid red");
            using (ViewerForm viewer = ViewerForm.Connected(Xvnc.Display))
            {
                Assert.True(viewer.Wait(() => Xvnc.Near(viewer.Pixel(100, 100), Color.Red)));
                viewer.Control.DisplayUpdatesEnabled = false;
                Xvnc.Run("xsetroot", "-solid blue");
                // A second of messages gives the blue root time to arrive if updates were still
                // on.
                viewer.Pump(1000);
                Assert.True(Xvnc.Near(viewer.Pixel(100, 100), Color.Red));
                // RefreshScreen turns updates back on, and the picture then catches up.
                viewer.Control.RefreshScreen();
                Assert.True(viewer.Control.DisplayUpdatesEnabled);
                Assert.True(viewer.Wait(() => Xvnc.Near(viewer.Pixel(100, 100), Color.Blue)));
            }
        }
    }
}
