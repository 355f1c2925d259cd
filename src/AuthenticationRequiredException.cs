using System;

namespace EldaLio.VNCViewerControl
{
  /// <remarks>
  /// <para>
  /// This exception is thrown if the VNC server rejects authentication for
  /// a client and supplies zero authentication challenges. This means that
  /// the server will accept authentication only from clients after they have
  /// performed some proprietary authentication exchange that this viewer
  /// control cannot access (due to it being proprietary), or the server will
  /// never accept the connection, regardless of authentication performed.
  /// </para>
  /// </remarks>
  public class AuthenticationRequiredException : VNCViewerControlException
  {
    /// <summary>
    /// Raised when the server rejects authentication and gives zero challenges, so there is no
    /// exchange this control could complete.
    /// </summary>
    private const string text =
      "The VNC server requires you to authenticate yourself.";

    public AuthenticationRequiredException() :
      base(text)
    { }

    public AuthenticationRequiredException(Exception inner) :
      base(text, inner)
    { }
  }
}
