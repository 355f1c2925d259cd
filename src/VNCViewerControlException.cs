/*
 * An ApplicationException subtype whose constructors pass a reason message, and optionally an
 * inner exception, straight to the base class.
 */
using System;

namespace EldaLio.VNCViewerControl
{
  public class VNCViewerControlException : ApplicationException
  {
    public VNCViewerControlException(string reason) : base(reason)
    {
    }

    /// <summary>
    /// Keeps the underlying exception as InnerException so its original stack trace survives the
    /// wrapping.
    /// </summary>
    public VNCViewerControlException(string reason, Exception inner) :
        base(reason, inner)
    {
    }
  }
}
