using System.Drawing.Imaging;

namespace EldaLio.VNCViewerControl
{
    /// <summary>
    /// The pixel formats the control can display. Apart from k8bppPalette, each value equals the
    /// GDI+ PixelFormat of its bitmap, since PixelBuffer casts between the two. 0 means none.
    /// </summary>
    public enum ViewerPixelFormat
    {
        /// <summary>
        /// 3-bit colour, painted through the first eight entries of an 8-bit palette.
        /// </summary>
        k8bppPalette = 1,
        /// <summary>
        /// 8-bit colour-mapped; the palette follows the server's colour map.
        /// </summary>
        k8bppGrayscale = (int)PixelFormat.Format8bppIndexed,
        k16bpp332 = (int)PixelFormat.Format16bppRgb555,
        k16bpp565 = (int)PixelFormat.Format16bppRgb565,
        k32bppRGB = (int)PixelFormat.Format32bppArgb,
        k32bppBGR = (int)PixelFormat.Format32bppRgb,
        RGBA8888 = k32bppRGB,
        BGRA8888 = k32bppBGR,
    }
}
