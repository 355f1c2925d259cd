/*
 * Keeps the client-side copy of a remote desktop framebuffer as a GDI+ bitmap and applies server
 * drawing operations to it: pixel uploads, solid fills, in-buffer block copies and colour-map
 * changes. The three rectangle methods pick the rotated bitmap when one exists and map the server
 * rectangle through PixelBufferPixelBox. They then lock the affected area with LockRectangle,
 * write through raw pointers, unlock, and ask the owning control to repaint the unrotated
 * rectangle. A static constructor probes which pixel formats GDI+ can lock, removes the rest from
 * the shared table and picks the first working one as the default. The static currentPixelFormat,
 * set by every constructor, decides whether 16-bit server pixels are widened to 32-bit on write.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using EldaLio.VNCViewerSDK;

namespace EldaLio.VNCViewerControl
{
    /// <summary>
    /// Owns both bitmaps; the Image handed out is disposed once Dispose or RotateDesktop replaces
    /// it.
    /// </summary>
    class PixelBuffer : IDisposable
    {
        /// <summary>
        /// Starts as 0, meaning none found; the static constructor sets it to the first format that
        /// passes its lock test, and a value still 0 there raises NoSupportedPixelFormatsException.
        /// </summary>
        private static readonly ViewerPixelFormat defaultPixelFormat = 0;
        /// <summary>
        /// Shared by every instance and overwritten by each constructor, so the widening check in
        /// the drawing methods follows the most recently created buffer, not necessarily this one.
        /// </summary>
        private static ViewerPixelFormat currentPixelFormat = 0;

        private readonly VNCViewerControl control;
        /// <summary>
        /// Unrotated framebuffer in server orientation; drawing goes here only while rotatedBitmap
        /// is null.
        /// </summary>
        private System.Drawing.Bitmap bitmap;
        /// <summary>
        /// Null at 0 degrees; otherwise the rotated copy made by RotateDesktop, which then receives
        /// all drawing.
        /// </summary>
        private System.Drawing.Bitmap rotatedBitmap;
        /// <summary>
        /// Bytes per server pixel, from the VNC format's bitsPerPixel; e.g. 16 bits gives 2.
        /// </summary>
        private readonly int bytesPerPixel;
        private VNCRotation currentRotation;

        public PixelBuffer(VNCViewerControl control,
                           ViewerPixelFormat pixelFormat,
                           Size size)
        {
            this.control = control;
            // Once a buffer has been created as k32bppBGR, a later request for k32bppRGB is
            // treated as BGR, keeping the widening path active.
            if (currentPixelFormat == ViewerPixelFormat.k32bppBGR &&
                pixelFormat == ViewerPixelFormat.k32bppRGB)
            {
                pixelFormat = ViewerPixelFormat.k32bppBGR;
            }
            currentPixelFormat = pixelFormat;
            try
            {
                // A format missing from the table, whether never registered or removed by the
                // static probe, throws on lookup; it is rewrapped so callers see
                // UnsupportedPixelFormatException with the original as inner exception.
                bytesPerPixel = supportedPixelFormats[pixelFormat].bitsPerPixel / 8;
            }
            catch (Exception exception)
            {
                throw new UnsupportedPixelFormatException(pixelFormat, exception);
            }
            if (pixelFormat == ViewerPixelFormat.k8bppPalette)
            {
                bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format8bppIndexed);
                ColorPalette palette = bitmap.Palette;
                // Rewrites the first eight palette entries: each channel equal to 128 becomes 255
                // and every other value becomes 0, with full alpha; e.g. (128, 0, 128) becomes
                // (255, 0, 255) and (192, 192, 192) becomes black.
                for (int i = 0; i < 8; i++)
                {
                    Color c = palette.Entries[i];
                    Color d = Color.FromArgb(
                            255, c.R == 128 ? 255 : 0,
                                 c.G == 128 ? 255 : 0,
                                 c.B == 128 ? 255 : 0);
                    palette.Entries[i] = d;
                }
                // Palette returns a copy, so the edited palette must be assigned back for the
                // bitmap to use it.
                bitmap.Palette = palette;
            }
            else if (pixelFormat == ViewerPixelFormat.k32bppRGB)
            {
                bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppRgb);
            }
            else
            {
                // The enum's numeric value is used directly as the GDI+ PixelFormat.
                bitmap = new Bitmap(size.Width, size.Height, (PixelFormat)pixelFormat);
            }
        }
        /// <summary>
        /// Builds a buffer of a new size in the other buffer's format and copies the overlapping
        /// top-left area; e.g. 800x600 into 1024x768 copies 800x600 and leaves the rest as the new
        /// bitmap's initial contents.
        /// </summary>
        public unsafe PixelBuffer(VNCViewerControl control,
                                  PixelBuffer other,
                                  Size size)
            : this(control, (ViewerPixelFormat)other.bitmap.PixelFormat, size)
        {
            Rectangle rectangle = new Rectangle(0, 0,
                                                Math.Min(bitmap.Size.Width,
                                                         other.bitmap.Size.Width),
                                                Math.Min(bitmap.Size.Height,
                                                         other.bitmap.Size.Height));
            // Both bitmaps are locked in their own format, so bytes are copied without conversion.
            BitmapData rData = other.bitmap.LockBits(rectangle,
                                                     ImageLockMode.ReadOnly,
                                                     other.bitmap.PixelFormat);
            BitmapData bData = bitmap.LockBits(rectangle,
                                               ImageLockMode.WriteOnly,
                                               bitmap.PixelFormat);
            byte* rDataPtr = (byte*)rData.Scan0.ToPointer();
            byte* bDataPtr = (byte*)bData.Scan0.ToPointer();
            // Rows are copied one at a time, each pointer moving by its own Stride, because a
            // stride can include padding and differs between the two widths.
            // The length comes from the bitmap's own format, which is 32-bit when 16-bit pixels are
            // widened.
            int rowLength = rectangle.Width * (Image.GetPixelFormatSize(bitmap.PixelFormat) / 8);
            for(int i = 0; i < rectangle.Height; i++)
            {
                for(int j = 0; j < rowLength; j++)
                {
                    bDataPtr[j] = rDataPtr[j];
                }
                bDataPtr += bData.Stride;
                rDataPtr += rData.Stride;
            }
            bitmap.UnlockBits(bData);
            other.bitmap.UnlockBits(rData);
            // In indexed formats the pixel bytes are palette indices, so the source palette is
            // copied too for them to keep their colours.
            if ((bitmap.PixelFormat & PixelFormat.Indexed) != 0)
            {
                bitmap.Palette = other.bitmap.Palette;
            }
        }
        public void Dispose()
        {
            if (bitmap != null)
            {
                bitmap.Dispose();
                bitmap = null;
            }
            if (rotatedBitmap != null)
            {
                rotatedBitmap.Dispose();
                rotatedBitmap = null;
            }
        }

        /// <summary>
        /// Returns the rotated bitmap when one exists, so the displayed image follows the last
        /// RotateDesktop call.
        /// </summary>
        public Image Image
        {
            get
            {
                if (rotatedBitmap != null)
                {
                    return rotatedBitmap;
                }
                return bitmap;
            }
        }
        public int BytesPerPixel
        {
            get
            {
                return bytesPerPixel;
            }
        }
        /// <summary>
        /// Replaces any earlier rotated copy with a fresh one made from the unrotated bitmap, so
        /// rotations are not cumulative: calling with 90 twice still gives 90 degrees. At 0 degrees
        /// rotatedBitmap stays null and drawing returns to bitmap.
        /// </summary>
        public void RotateDesktop(VNCRotation rotation)
        {
            currentRotation = rotation;
            // Get rid of any existing bitmap
            if (rotatedBitmap != null)
            {
                rotatedBitmap.Dispose();
                rotatedBitmap = null;
            }

            if (rotation != VNCRotation.k0Degrees)
            {
                // The copy is built from the locked pixel data with the same stride and format,
                // then turned in place by RotateFlip; for 90 and 270 this swaps its width and
                // height.
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                                                    ImageLockMode.ReadOnly, bitmap.PixelFormat);
                rotatedBitmap = new Bitmap(bitmap.Width, bitmap.Height,
                    data.Stride, bitmap.PixelFormat, data.Scan0);
                bitmap.UnlockBits(data);
            }

            // k0Degrees has no case, which matters because rotatedBitmap is null then.
            switch (rotation)
            {
                case VNCRotation.k90Degrees:
                    rotatedBitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    break;
                case VNCRotation.k180Degrees:
                    rotatedBitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
                    break;
                case VNCRotation.k270Degrees:
                    rotatedBitmap.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    break;
            }
        }
        /// <summary>
        /// Reverse lookup by linear scan, returning 0 when nothing matches. If several entries
        /// compare equal, the first one enumerated wins; k16bpp332 and k32bppBGR are built from the
        /// same arguments.
        /// </summary>
        public static ViewerPixelFormat ConvertPixelFormat(VNCPixelFormat vncPixelFormat)
        {
            foreach (KeyValuePair<ViewerPixelFormat, VNCPixelFormat> kvp in SupportedPixelFormats)
            {
                if (kvp.Value == vncPixelFormat)
                {
                    return kvp.Key;
                }
            }
            return 0;
        }
        /// <summary>
        /// Splits a 5-5-5 value into red (bits 10-14), green (5-9) and blue (0-4), scales each from
        /// 0-31 to 0-255 and packs blue, green, red from the top byte down with the low byte 0.
        /// E.g. 0x7C00 gives r = 31 -&gt; 255, g = b = 0, result 0x0000FF00; a channel of 16
        /// becomes 16 * 255 / 31 = 131.
        /// </summary>
        public static uint convertRGB16to32(ushort a16)
        {
            uint r = (a16 & 0x7C00u) >> 10;
            uint g = (a16 & 0x03e0u) >> 5;
            uint b = (a16 & 0x001fu);
            b = (b * 0xFF) / 31;
            g = (g * 0xFF) / 31;
            r = (r * 0xFF) / 31;
            return (b << 24) | (g << 16) | (r << 8);
        }
        /// <summary>
        /// Exposes the live table, so formats removed by the static probe are absent.
        /// </summary>
        public static IDictionary<ViewerPixelFormat, VNCPixelFormat> SupportedPixelFormats
        {
            get
            {
                return supportedPixelFormats;
            }
        }
        public static ViewerPixelFormat DefaultPixelFormat
        {
            get
            {
                return defaultPixelFormat;
            }
        }
        /// <summary>
        /// Copies as many colours as both arrays hold; e.g. a 16-entry map changes only the first
        /// 16 palette entries. Non-indexed bitmaps are left unchanged, but the whole desktop is
        /// still invalidated.
        /// </summary>
        internal void colorMapChanged(Color[] colorMap)
        {
            if (bitmap != null)
            {
                if ((bitmap.PixelFormat & PixelFormat.Indexed) != 0)
                {
                    if (bitmap.Palette != null)
                    {
                        // The palette is read as a copy, edited and assigned back; the rotated
                        // bitmap gets the same palette so both render alike.
                        ColorPalette colorPalette = bitmap.Palette;
                        Array.Copy(colorMap, colorPalette.Entries,
                                    Math.Min(colorMap.Length, colorPalette.Entries.Length));
                        bitmap.Palette = colorPalette;
                        if (rotatedBitmap != null)
                        {
                            rotatedBitmap.Palette = colorPalette;
                        }
                    }
                }
            }
            control.InvalidateServerDesktop();
        }
        /// <summary>
        /// pixelData holds Width * Height packed source pixels of the server rectangle, row by row
        /// in server orientation, with no row padding.
        /// </summary>
        internal unsafe void imageRectangle(Rectangle rectangle, byte[] pixelData)
        {
            Rectangle rectRequested = rectangle;
            Bitmap bitmap = this.bitmap;
            if (rotatedBitmap != null)
            {
                bitmap = rotatedBitmap;
                // The rectangle is mapped into the rotated bitmap's coordinates; rectRequested
                // keeps server coordinates for the length check, the loop bounds and the repaint.
                rectangle = PixelBufferPixelBox.Rotate(rectRequested, PixelBufferPixelBox.serverDesktopBounds);
            }

            int bytesPerPixelRendered = 0;
            // Widening applies only when the shared current format is k32bppBGR and the target
            // bitmap is 32bpp RGB; each source pixel then takes 4 bytes in the bitmap.
            if (currentPixelFormat == ViewerPixelFormat.k32bppBGR && bitmap.PixelFormat == PixelFormat.Format32bppRgb)
            {
                bytesPerPixelRendered = 4;
            }
            else
            {
                bytesPerPixelRendered = bytesPerPixel;
            }

            // Source pixels are 2 bytes when widening. The product is taken as long so a huge
            // rectangle cannot overflow int; e.g. 100x50 at 2 bytes needs 10000 bytes.
            int sourceBytesPerPixel = bytesPerPixelRendered > bytesPerPixel ? 2 : bytesPerPixel;
            if ((long)rectRequested.Width * rectRequested.Height * sourceBytesPerPixel > pixelData.Length)
            {
                throw new ArgumentException("Pixel data is too short for the rectangle", "pixelData");
            }

            BitmapData data;
            // The returned pointer is the rectangle's first pixel, so the offsets below are
            // relative to it.
            byte* bitmapData = LockRectangle(bitmap, rectangle, ImageLockMode.WriteOnly, out data);

            int j = 0;
            fixed (byte* pixelDataPtr = &pixelData[0])
            {
                // render into the rotated rect
                Rectangle rectRotatedRequested = new Rectangle(0, 0, rectRequested.Width, rectRequested.Height);
                for (int v = 0; v < rectRequested.Height; v++)
                {
                    for (int h = 0; h < rectRequested.Width; h++)
                    {
                        // Each source position is rotated inside a rectangle of the requested
                        // size, while j still walks the source data linearly.
                        Point pointRotatedRequested = PixelBufferPixelBox.Rotate(new Point(h, v), rectRotatedRequested);
                        // Pixel index from the rectangle origin; Stride divided by the rendered
                        // size gives pixels per row including padding. E.g. Stride 4096 at 4 bytes
                        // is 1024 pixels per row, so point (3, 2) gives p = 2051, byte offset
                        // 8204.
                        int p = pointRotatedRequested.Y * (data.Stride / bytesPerPixelRendered) + pointRotatedRequested.X;

                        if (bytesPerPixelRendered > bytesPerPixel)
                        {
                            int pBytes = p *bytesPerPixelRendered;

                            // The two source bytes are combined low byte first.
                            ushort temp16 = (ushort)(pixelDataPtr[j] | (pixelDataPtr[j + 1] << 8));

                            uint b32 = convertRGB16to32(temp16);

                            // Bytes go out from the top of the packed value down, so memory gets
                            // blue, green, red, then 0, the order GDI+ 32bpp bitmaps keep in
                            // memory, whose fourth byte Format32bppRgb ignores.
                            bitmapData[pBytes++] = (byte)((b32 & 0xFF000000) >> 24);
                            bitmapData[pBytes++] = (byte)((b32 & 0x00FF0000) >> 16);
                            bitmapData[pBytes++] = (byte)((b32 & 0x0000FF00) >> 8);
                            bitmapData[pBytes++] = (byte)(b32 & 0x000000FF);

                            j += 2;
                        }
                        else
                        {
                            // Same-size pixels are copied byte for byte with no conversion.
                            for (int i = 0; i < bytesPerPixel; i++)
                            {
                                int pBytes = p * bytesPerPixel+ i;
                                bitmapData[pBytes] = pixelDataPtr[j++];
                            }
                        }
                    }

                }
            }
            bitmap.UnlockBits(data);
            control.InvalidateServerDesktop(rectRequested);
        }
        /// <summary>
        /// All source rows are read into a temporary array before any are written, so an
        /// overlapping source and destination still yield the original pixels, and the bitmap is
        /// never locked twice at once, which GDI+ refuses.
        /// </summary>
        internal unsafe void copyRectangle(Rectangle destination, Point source)
        {
            Rectangle rectDestinationRequested = destination;
            Bitmap bitmap = this.bitmap;
            Rectangle rectSourceRequested = new Rectangle(source, destination.Size);
            if (rotatedBitmap != null)
            {
                bitmap = rotatedBitmap;
                destination = PixelBufferPixelBox.Rotate(destination, PixelBufferPixelBox.serverDesktopBounds);
                rectSourceRequested = PixelBufferPixelBox.Rotate(rectSourceRequested, PixelBufferPixelBox.serverDesktopBounds);
            }

            int bytesPerPixelRendered = 0;
            if (currentPixelFormat == ViewerPixelFormat.k32bppBGR && bitmap.PixelFormat == PixelFormat.Format32bppRgb)
            {
                bytesPerPixelRendered = 4;
            }
            else
            {
                bytesPerPixelRendered = bytesPerPixel;
            }

            // Row length in bytes, at 4 per pixel when widening; e.g. 200 pixels wide is 400 bytes
            // at 2 bytes per pixel and 800 at 4. Stored pixels are copied as they are, without
            // conversion.
            int rowLength = destination.Width * bytesPerPixel;

            if (bytesPerPixelRendered > bytesPerPixel)
            {
                rowLength = destination.Width * bytesPerPixelRendered;
            }

            byte[] bytes = new byte[destination.Height * rowLength];
            int i = 0;
            BitmapData data;
            // The source is locked at its own location with the destination's size, rotated when a
            // rotated bitmap is in use.
            byte* bitmapData = LockRectangle(bitmap, new Rectangle(rectSourceRequested.Location, destination.Size),
                                             ImageLockMode.ReadOnly, out data);
            fixed (byte* dataPtr = &bytes[0])
            {
                for(int j = 0; j < destination.Height; j++)
                {
                    for (int k = 0; k < rowLength; k++)
                    {
                        dataPtr[i++] = bitmapData[k];
                    }
                    bitmapData += data.Stride;
                }
            }
            bitmap.UnlockBits(data);
            // The second lock is taken only after the first is released.
            bitmapData = LockRectangle(bitmap, destination, ImageLockMode.WriteOnly, out data);
            i = 0;
            fixed (byte* dataPtr = &bytes[0])
            {
                for(int j = 0; j < destination.Height; j++)
                {
                    for (int k = 0; k < rowLength; k++)
                    {
                        bitmapData[k] = dataPtr[i++];
                    }
                    bitmapData += data.Stride;
                }
            }
            bitmap.UnlockBits(data);

            // This may have changed the frame-buffer
            control.InvalidateServerDesktop(rectDestinationRequested);
        }
        /// <summary>
        /// Locks the bitmap from its origin to the rectangle's far corner and returns the address of
        /// the rectangle's first pixel. Mono's GDI+ copies a locked area over the bitmap's top-left
        /// corner as well, which is harmless only for an area that starts there.
        /// </summary>
        private static unsafe byte* LockRectangle(Bitmap bitmap, Rectangle rectangle, ImageLockMode mode, out BitmapData data)
        {
            // E.g. rectangle (10, 5, 20, 8) locks from (0, 0) to (30, 13) and returns Scan0 + 5 *
            // Stride + 10 * bytes per pixel.
            data = bitmap.LockBits(Rectangle.FromLTRB(0, 0, rectangle.Right, rectangle.Bottom), mode, bitmap.PixelFormat);
            return (byte*)data.Scan0.ToPointer() + rectangle.Y * data.Stride
                   + rectangle.X * (Image.GetPixelFormatSize(bitmap.PixelFormat) / 8);
        }
        /// <summary>
        /// Fills a rectangle with one pixel value in server format; since every pixel is equal,
        /// only the rectangle is rotated, not each point.
        /// </summary>
        internal unsafe void fillRectangle(Rectangle rectangle, byte[] pixel)
        {
            Rectangle rectRequested = rectangle;
            Bitmap bitmap = this.bitmap;
            if (rotatedBitmap != null)
            {
                bitmap = rotatedBitmap;
                rectangle = PixelBufferPixelBox.Rotate(rectRequested, PixelBufferPixelBox.serverDesktopBounds);
            }

            int bytesPerPixelRendered = 0;
            int cRowLength = 0;

            if (currentPixelFormat == ViewerPixelFormat.k32bppBGR && bitmap.PixelFormat == PixelFormat.Format32bppRgb)
            {
                bytesPerPixelRendered = 4;
            }
            else
            {
                bytesPerPixelRendered = bytesPerPixel;
            }

            cRowLength = rectangle.Width * bytesPerPixelRendered;

            // When widening, at least 2 bytes are needed for the 16-bit value; otherwise one full
            // pixel.
            int pixelBytes = bytesPerPixelRendered > bytesPerPixel ? Math.Max(bytesPerPixel, 2) : bytesPerPixel;
            if (pixel.Length < pixelBytes)
            {
                throw new ArgumentException("Pixel value is too short for the pixel format", "pixel");
            }

            BitmapData data;
            byte* bitmapData = LockRectangle(bitmap, rectangle, ImageLockMode.WriteOnly, out data);
            // cRowLength counts rendered bytes for the widening path, rowLength source-sized bytes
            // for the plain path.
            int rowLength = rectangle.Width * bytesPerPixel;
            fixed (byte* pixelPtr = &pixel[0])
            {
                for(int i = 0; i < rectangle.Height; i++)
                {
                    int j = 0;
                    // The 16-bit value is converted for every pixel; j wraps to 0 on reaching
                    // bytesPerPixel, so with 2-byte pixels the same two bytes are read each time.
                    if (bytesPerPixelRendered > bytesPerPixel)
                    {
                        for (int k = 0; k < cRowLength;)
                        {
                            ushort temp16 = (ushort)(pixelPtr[j] | (pixelPtr[j + 1] << 8));

                            uint b32 = convertRGB16to32(temp16);

                            bitmapData[k++] = (byte)((b32 & 0xFF000000) >> 24);
                            bitmapData[k++] = (byte)((b32 & 0x00FF0000) >> 16);
                            bitmapData[k++] = (byte)((b32 & 0x0000FF00) >> 8);
                            bitmapData[k++] = (byte)(b32 & 0x000000FF);

                            j += 2;
                            if (j == bytesPerPixel)
                            {
                                j = 0;
                            }
                        }
                    }
                    else
                    {
                        // The pixel's bytes repeat cyclically; e.g. a 2-byte pixel {0x1F, 0x00}
                        // over a 3-pixel row writes 1F 00 1F 00 1F 00.
                        for(int k = 0; k < rowLength; k++)
                        {
                            bitmapData[k] = pixelPtr[j];
                            if(++j == bytesPerPixel)
                            {
                                j = 0;
                            }
                        }
                    }

                    // Advancing by Stride, not by the row length, skips row padding.
                    bitmapData += data.Stride;
                }
            }
            bitmap.UnlockBits(data);
            // This may have changed the frame-buffer
            control.InvalidateServerDesktop(rectRequested);
        }

        //! A dictionary of the \ref ViewerPixelFormat and their VNC equivalent.
        /*!
        * Some pixel formats may not be supported on a platform.  If for instance a pixel
        * format requires an alignment not available on your platform then it will be
        * missing from this list.  This dictionary will not contain any unsupported formats.
        */
        private static readonly IDictionary<ViewerPixelFormat, VNCPixelFormat> supportedPixelFormats =
            new Dictionary<ViewerPixelFormat, VNCPixelFormat>();

        //! Finds the pixel format to use when none is given.
        /*!
            * This finds the highest colour depth pixel format supported.  This maximises
            * the quality of the display.  If no pixel formats are supported then
            * a \ref NoSupportedPixelFormatsException is thrown.
            */
        
        static unsafe PixelBuffer()
        {
            // Writes int 1 and reads back its first byte: little-endian memory holds 01 00 00 00,
            // giving false, while big-endian gives 0 and true.
            bool motorolaEndian;
            // For some reason marshalling doesn't match this should be on x86 so
            // use an unsafe pointer.
            byte[] myData = new byte[sizeof(int)];
            fixed (byte* data = &myData[0])
            {
                IntPtr data_P = new IntPtr(data);
                Marshal.WriteInt32(data_P, 1);
                motorolaEndian = Marshal.ReadByte(data_P) == 0;
            }

            // Registers every candidate, and the loop below removes those GDI+ cannot lock. The
            // table already exists here because static field initialisers run before the static
            // constructor body.
            supportedPixelFormats[ViewerPixelFormat.k8bppPalette] = new VNCPixelFormat(
                                                8, 3, motorolaEndian,
                                                true, 1, 1, 1, 0, 1, 2);

            supportedPixelFormats[ViewerPixelFormat.k8bppGrayscale] = new VNCPixelFormat(
                                                8, 8, motorolaEndian,
                                                false, 0, 0, 0, 0, 0, 0);

            supportedPixelFormats[ViewerPixelFormat.k16bpp332] = new VNCPixelFormat(
                                                16, 16, motorolaEndian,
                                                true, 31, 31, 31, 10, 5, 0);
            supportedPixelFormats[ViewerPixelFormat.k16bpp565] = new VNCPixelFormat(
                                                16, 16, motorolaEndian,
                                                true, 31, 63, 31, 11, 5, 0);
            
            // Mono only
            if (VNCViewerControl.runningUnderMono)
            {
                // Registered only under Mono, with the same arguments as k16bpp332.
                supportedPixelFormats[ViewerPixelFormat.k32bppBGR] = new VNCPixelFormat(
                                                    16, 16, motorolaEndian,
                                                    true, 31, 31, 31, 10, 5, 0);
            }

            ViewerPixelFormat[] formats;

            if (VNCViewerControl.runningUnderMono)
            {
			    // Candidates in best-first order; the first that passes becomes the default, so
			    // under Mono k32bppBGR is chosen only if both 16-bit formats fail.
			    formats = new ViewerPixelFormat[] { //Mono only
                                        ViewerPixelFormat.k16bpp565,
                                        ViewerPixelFormat.k16bpp332,
                                        ViewerPixelFormat.k32bppBGR,
                                        ViewerPixelFormat.k8bppGrayscale,
                                        ViewerPixelFormat.k8bppPalette
                                     };
            }
            else
            {
                formats = new ViewerPixelFormat[] {
                                           ViewerPixelFormat.k16bpp565,
                                           ViewerPixelFormat.k16bpp332,
                                           ViewerPixelFormat.k8bppGrayscale,
                                           ViewerPixelFormat.k8bppPalette
                                       };
            }

            foreach (ViewerPixelFormat wantedFormat in formats)

            {
                // k8bppPalette is probed as k8bppGrayscale and k32bppBGR as k32bppRGB, so a failed
                // probe removes the wanted format, and the default is set to the probe format
                // rather than the wanted one.
                ViewerPixelFormat testFormat = wantedFormat;
                if (wantedFormat == ViewerPixelFormat.k8bppPalette)
                {
                    testFormat = ViewerPixelFormat.k8bppGrayscale;
                }
                if (wantedFormat == ViewerPixelFormat.k32bppBGR)
                {
                    testFormat = ViewerPixelFormat.k32bppRGB;
                }
                try
                {
                    // A format counts as supported if a 1x1 bitmap can be created and locked in
                    // it; any exception removes the wanted format.
                    using (Bitmap testBitmap = new Bitmap(1, 1, (PixelFormat)testFormat))
                    {
                        BitmapData data = testBitmap.LockBits(new Rectangle(0, 0, 1, 1),
                                                              ImageLockMode.WriteOnly,
                                                              (PixelFormat)testFormat);
                        testBitmap.UnlockBits(data);
                    }
                    if (defaultPixelFormat == 0)
                    {
                        // We assume it's the best as they're in order best first
                        defaultPixelFormat = testFormat;
                    }
                }
                catch
                {
                    supportedPixelFormats.Remove(wantedFormat);
                }
            }
            // k32bppRGB is only ever probed for k32bppBGR, so the default is turned back to
            // k32bppBGR.
            if (defaultPixelFormat == ViewerPixelFormat.k32bppRGB)
            {
                defaultPixelFormat = ViewerPixelFormat.k32bppBGR;
            }
            // Still 0 means every candidate failed.
            if (defaultPixelFormat == 0)
            {
                throw new NoSupportedPixelFormatsException();
            }
        }
    }
}
