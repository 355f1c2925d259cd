using System;

namespace EldaLio.VNCViewerControl
{
  /// <remarks>
  /// <para>
  /// This exception is thrown if a method that cannot be executed while
  /// the VNC viewer is running is called when the VNC viewer is running.
  /// </para>
  /// </remarks>
  public class IllegalOperationWhileRunningException : VNCViewerControlException
  {
    /// <summary>
    /// Raised when an operation that needs the viewer stopped is called while it is running.
    /// </summary>
    private const string text =
      "This operation is not allowed while the VNC viewer is running.";

    public IllegalOperationWhileRunningException() :
      base(text)
    { }

    public IllegalOperationWhileRunningException(Exception inner) :
      base(text, inner)
    { }
  }
}
