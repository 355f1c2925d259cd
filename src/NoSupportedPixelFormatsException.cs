using System;

namespace EldaLio.VNCViewerControl
{
  /// <remarks>
  /// <para>
  /// This exception is thrown if the display-specific operating system drawing
  /// implementation supplies no pixel formats (with which it can be used) by
  /// the VNC protocol. This indicates a failure in the implementation of the
  /// display, or potentially a serious misunderstanding of your environment by
  /// the VNCViewerControl library implementation.
  /// </para>
  /// <para>
  /// On Windows, however, this exception may indicate that a limited display
  /// mode is in use, which the GDI API cannot handle.
  /// </para>
  /// </remarks>
  public class NoSupportedPixelFormatsException : VNCViewerControlException
  {
    /// <summary>
    /// Raised when the Bitmap implementation offers no pixel format that the RFB protocol can
    /// carry; on Windows this may point to a limited display mode.
    /// </summary>
    private const string text =
      "The System.Drawing.Bitmap implementation does not " +
      "support any pixel formats that are usable by the RFB protocol.";

    public NoSupportedPixelFormatsException() :
      base(text)
    { }

    public NoSupportedPixelFormatsException(Exception inner) :
      base(text, inner)
    { }
  }
}
