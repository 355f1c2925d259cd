using System;

using EldaLio.VNCViewerSDK;

namespace EldaLio.VNCViewerControl
{
  /// <remarks>
  /// <para>
  /// This exception is thrown if VNCViewerControl needs to interpret pixel
  /// formats itself (i.e. by parsing pixel colour and layout information from
  /// VNCPixelFormat instances), but it encounters an instance that it does not
  /// support. This represents a failure within the VNCViewerControl library
  /// itself, rather than user error.
  /// </para><para>
  /// It should not be possible to trigger this exception unless more
  /// constraints are added to the types of VNCPixelFormatInstances that
  /// the SDK can produce, or perhaps if the Bitmap implementation is
  /// modified for unusual operating systems.
  /// </para>
  /// </remarks>
  public class UnsupportedPixelFormatException : VNCViewerControlException
  {
    /// <summary>
    /// The format is put into the message with string.Format, so the wording depends on the
    /// format's ToString result.
    /// </summary>
    private const string text =
      "VNCViewerControl does not support the pixel format {0}.";

    public UnsupportedPixelFormatException(ViewerPixelFormat pixelFormat) :
      base(string.Format(text, pixelFormat))
    { }

    public UnsupportedPixelFormatException(ViewerPixelFormat pixelFormat,
                                           Exception inner) :
      base(string.Format(text, pixelFormat), inner)
    { }

    public UnsupportedPixelFormatException(VNCPixelFormat pixelFormat) :
      base(string.Format(text, pixelFormat))
    { }

    public UnsupportedPixelFormatException(VNCPixelFormat pixelFormat,
                                           Exception inner) :
      base(string.Format(text, pixelFormat), inner)
    { }
  }
}
