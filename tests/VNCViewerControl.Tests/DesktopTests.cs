/*
 * Checks, against the loopback Peer server or the Xvnc display, that the control passes clipboard
 * text both ways and turns the picture, its later updates and pointer positions by quarter turns.
 * It also checks that the control switches among its pixel formats and reports its parameters and
 * properties. Each test connects a ViewerForm and drives the control through its public methods.
 * It then pumps messages until the picture's pixels, or the messages Peer recorded, match what is
 * expected.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using EldaLio.VNCViewerSDK;
using Xunit;

namespace EldaLio.VNCViewerControl.Tests
{
    /// <summary>
    /// Clipboard, rotation, pixel formats, and the viewer's parameters and properties.
    /// </summary>
    public class DesktopTests
    {
        [Fact]
        public void ClipboardTextGoesBothWays()
        {
            using (Peer peer = new Peer())
            using (ViewerForm viewer = ViewerForm.Connected(peer.Name))
            {
                Clipboard.SetText("Grüße");
                // The second call sees the same clipboard text and must send nothing more; the
                // Pump below leaves time for any second message to arrive before Single checks.
                viewer.Control.CheckLocalClipboard();
                viewer.Control.CheckLocalClipboard();
                // Peer drops the type byte, so each type-6 body starts with three padding bytes
                // and a four-byte length, which is why the text is compared after Skip(7).
                Assert.True(viewer.Wait(() => peer.Messages(6).Count == 1));
                viewer.Pump(300);
                // Sent once, in Latin-1.
                Assert.Equal(Encoding.GetEncoding(28591).GetBytes("Grüße"), peer.Messages(6).Single().Skip(7));

                byte[] text = Encoding.ASCII.GetBytes("from the server");
                // A ServerCutText is type 3, three padding bytes, then a big-endian length; Bytes
                // keeps only the low byte of each value, so this form holds only for texts under
                // 256 bytes, here 15.
                peer.Send(Peer.Bytes(3, 0, 0, 0, 0, 0, 0, text.Length).Concat(text).ToArray());
                Assert.True(viewer.Wait(() => Clipboard.GetText() == "from the server"));

                // Empty text from the server empties the clipboard.
                peer.Send(Peer.Bytes(3, 0, 0, 0, 0, 0, 0, 0));
                Assert.True(viewer.Wait(() => !Clipboard.ContainsText()));
            }
        }

        [Fact]
        public void RotationTurnsThePictureItsUpdatesAndThePointer()
        {
            using (Peer peer = new Peer(40, 30))
            using (ViewerForm viewer = ViewerForm.Connected(peer.Name))
            {
                // A full blue rectangle, then a red 4x2 one at the origin, so desktop (3,1) is
                // red.
                peer.Update(Peer.Raw(new Rectangle(0, 0, 40, 30), Color.Blue), Peer.Raw(new Rectangle(0, 0, 4, 2), Color.Red));
                Assert.True(viewer.Wait(() => viewer.Pixel(3, 1).ToArgb() == Color.Red.ToArgb()));

                viewer.Control.RotateDesktop();
                // Turned 90 degrees clockwise, desktop point (x, y) shows at (29 - y, x).
                Assert.True(viewer.Wait(() => viewer.Picture.Image.Size == new Size(30, 40)));
                // Red desktop (3,1) shows at (29 - 1, 3) = (28, 3); picture (0,0) and (29,39) come
                // from desktop (0,29) and (39,0), both blue.
                Assert.Equal(Color.Red.ToArgb(), viewer.Pixel(28, 3).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), viewer.Pixel(0, 0).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), viewer.Pixel(29, 39).ToArgb());
                // The whole desktop is asked for again.
                Assert.True(viewer.Wait(() => peer.Messages(3).Count(m => m[0] == 0) >= 2));

                // In desktop terms this is lime at (36..39, 26..29), a lime 10x10 at (0,20) with
                // red at (0..1, 20..21), and a copy of the red (0..3, 0..1) to (20,0).
                peer.Update(Peer.Raw(new Rectangle(36, 26, 4, 4), Color.Lime),
                            Peer.Fill(new Rectangle(0, 20, 10, 10), Color.Lime, new Rectangle(0, 0, 2, 2), Color.Red),
                            Peer.Copy(new Rectangle(20, 0, 4, 2), new Point(0, 0)));
                // Turned, (29,23) is desktop (23,0) from the copy, (0,39) is desktop (39,29) from
                // the raw rectangle, (9,0) is desktop (0,20) in the red subrectangle, and (0,0) is
                // desktop (0,29) in the fill's background.
                Assert.True(viewer.Wait(() => viewer.Pixel(29, 23).ToArgb() == Color.Red.ToArgb()));
                Assert.Equal(Color.Lime.ToArgb(), viewer.Pixel(0, 39).ToArgb());
                Assert.Equal(Color.Red.ToArgb(), viewer.Pixel(9, 0).ToArgb());
                Assert.Equal(Color.Lime.ToArgb(), viewer.Pixel(0, 0).ToArgb());

                // The press at picture (0,39) maps back to desktop (39, 29 - 0); Pointers gives
                // "mask x,y", and mask 1 is the left button.
                viewer.Raise("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 0, 39, 0));
                Assert.True(viewer.Wait(() => peer.Pointers().Contains("1 39,29")));

                // Three more steps come back to the unturned desktop.
                for (int i = 0; i < 3; i++)
                {
                    viewer.Control.RotateDesktop();
                    viewer.Pump(200);
                }
                Assert.True(viewer.Wait(() => viewer.Picture.Image.Size == new Size(40, 30)));
                // After four quarter turns the red pixel is back at desktop (3,1).
                Assert.Equal(Color.Red.ToArgb(), viewer.Pixel(3, 1).ToArgb());
            }
        }

        [Fact]
        public void MonoSupportsThePaletteGreyAndWidenedFormats()
        {
            // The arrays are compared in order, so adding, removing or reordering a format fails
            // this.
            Assert.Equal(new[] { ViewerPixelFormat.k8bppPalette, ViewerPixelFormat.k8bppGrayscale, ViewerPixelFormat.k32bppBGR },
                         VNCViewerControl.SupportedPixelFormats);
            Assert.Equal(ViewerPixelFormat.k32bppBGR, VNCViewerControl.DefaultPixelFormat);
        }

        [Fact]
        public void EachFormatShowsTheServersColours()
        {
            // The root colour has red C0, green 80 and blue 20 in hex, matching the colour below.
            Xvnc.Run("xsetroot", "-solid \"#C08020\"");
            Color colour = Color.FromArgb(0xC0, 0x80, 0x20);
            using (ViewerForm viewer = new ViewerForm())
            {
                // The colour-mapped format follows the server's colour map.
                viewer.Control.SetPixelFormat(ViewerPixelFormat.k8bppGrayscale);
                viewer.Control.Connect(Xvnc.Display);
                Assert.True(viewer.Wait(() => viewer.Picture != null &&
                                              viewer.Picture.Image.PixelFormat == PixelFormat.Format8bppIndexed &&
                                              Xvnc.Near(viewer.Pixel(100, 100), colour, 40)));
                // The 3-bit format has one bit a channel.
                viewer.Control.SetPixelFormat(ViewerPixelFormat.k8bppPalette);
                // Red C0 and green 80 have their top bit set and blue 20 does not, so with one bit
                // a channel the pixel is pure yellow.
                Assert.True(viewer.Wait(() => viewer.Pixel(100, 100).ToArgb() == Color.Yellow.ToArgb()));
                viewer.Control.SetPixelFormat(ViewerPixelFormat.k32bppBGR);
                // In 32 bits the colour must match within 8 a channel, tighter than the 40 allowed
                // for the colour-mapped format.
                Assert.True(viewer.Wait(() => viewer.Picture.Image.PixelFormat == PixelFormat.Format32bppRgb &&
                                              Xvnc.Near(viewer.Pixel(100, 100), colour, 8)));
            }
        }

        [Fact]
        public void AnUnsupportedFormatThrowsAndKeepsTheCurrentOne()
        {
            using (Peer peer = new Peer())
            using (ViewerForm viewer = ViewerForm.Connected(peer.Name))
            {
                Assert.Throws<UnsupportedPixelFormatException>(() => viewer.Control.SetPixelFormat(ViewerPixelFormat.k16bpp565));
                viewer.Pump(300);
                // Type 0 is SetPixelFormat; a single one means the failed call sent nothing, and
                // the picture keeps its 32-bit image.
                Assert.Single(peer.Messages(0));
                Assert.Equal(PixelFormat.Format32bppRgb, viewer.Picture.Image.PixelFormat);
            }
        }

        [Fact]
        public void ParametersAndPropertiesComeFromTheViewer()
        {
            using (Peer peer = new Peer(40, 30))
            using (ViewerForm viewer = ViewerForm.Connected(peer.Name))
            {
                Assert.Same(viewer.Control.Viewer, viewer.Control.ViewerEvents);
                viewer.Control.SetParameter("Quality", "high");
                Assert.Equal("high", viewer.Control.GetParameter("Quality"));
                // The control leaves the cursor to the server, so no cursor encoding is asked for.
                Assert.Equal("0", viewer.Control.GetParameter("UseLocalCursor"));
                // The SetEncodings body is a padding byte, a count of 5, then CopyRect (1), Raw
                // (0), RRE (2) and the pseudo-encodings -223 (DesktopSize) and -258; Single also
                // shows that setting Quality sent no second list.
                Assert.Equal(Peer.Bytes(0, 0, 5, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 2, 255, 255, 255, 0x21, 255, 255, 254, 0xFE),
                             peer.Messages(2).Single());

                // Width and height come from the 40x30 Peer's ServerInit.
                Assert.Equal(40, viewer.Control.GetProperty(VNCViewerProperty.DesktopWidth));
                Assert.Equal(30, viewer.Control.GetProperty(VNCViewerProperty.DesktopHeight));
                peer.Update(Peer.Raw(new Rectangle(0, 0, 1, 1), Color.Red));
                // One FramebufferUpdate, here with a single rectangle, counts as one update.
                Assert.True(viewer.Wait(() => viewer.Control.GetProperty(VNCViewerProperty.FramebufferUpdates) == 1));
            }
        }
    }
}
