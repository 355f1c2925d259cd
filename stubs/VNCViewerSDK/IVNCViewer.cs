// Stands in for the maker's closed viewer SDK: the types the control uses, written from its
// calls. See README.md.
using System;
using System.Drawing;

namespace EldaLio.VNCViewerSDK
{
    public enum VNCViewerStatus
    {
        /// <summary>
        /// The server accepted the connection; its desktop follows.
        /// </summary>
        Connected,
        /// <summary>
        /// The connection failed, was refused or closed; the reason says why.
        /// </summary>
        Disconnected,
    }

    public enum VNCViewerProperty
    {
        DesktopWidth,
        DesktopHeight,
        /// <summary>
        /// The number of framebuffer updates received in this connection.
        /// </summary>
        FramebufferUpdates,
    }

    /// <summary>
    /// A rotation of the shown desktop, in 90 degree steps.
    /// </summary>
    public enum VNCRotation
    {
        None = 0,
        k0Degrees = None,
        DEGREES_0 = None,
        k90Degrees = 1,
        DEGREES_90 = k90Degrees,
        k180Degrees = 2,
        DEGREES_180 = k180Degrees,
        Left = 3,
        k270Degrees = Left,
        DEGREES_270 = Left,
    }

    public enum VNCKeyEventType
    {
        UP = 0,
        DOWN = 1,
        KeyDown = DOWN,
    }

    /// <summary>
    /// The RFB pointer button mask bits; buttons 4 and 5 are the wheel.
    /// </summary>
    [Flags]
    public enum VNCPointerDeviceButton
    {
        BUTTON1 = 1,
        BUTTON2 = 2,
        BUTTON3 = 4,
        BUTTON4 = 8,
        BUTTON5 = 16,
    }

    public delegate void VNCViewerStatusCallbackHandler(IVNCViewerEvents viewer, VNCViewerStatus status, string closeReason);
    public delegate void VNCViewerServerInitCallbackHandler(IVNCViewerEvents viewer, Size size, string desktopName, VNCPixelFormat serverNativePixelFormat);
    public delegate void VNCViewerPixelFormatChangedCallbackHandler(IVNCViewerEvents viewer, VNCPixelFormat pixelFormat);
    public delegate void VNCViewerDesktopResizeCallbackHandler(IVNCViewerEvents viewer, Size size);
    public delegate void VNCViewerColorMapChangedCallbackHandler(IVNCViewerEvents viewer, Color[] colorMap);
    public delegate void VNCViewerImageRectangleCallbackHandler(IVNCViewerEvents viewer, Rectangle rectangle, IntPtr pixelData, int pixelDataLength);
    public delegate void VNCViewerCopyRectangleCallbackHandler(IVNCViewerEvents viewer, Rectangle destination, Point source);
    public delegate void VNCViewerFillRectangleCallbackHandler(IVNCViewerEvents viewer, Rectangle rectangle, IntPtr pixelData, int pixelDataLength);
    public delegate void VNCViewerServerCutTextCallbackHandler(IVNCViewerEvents viewer, string text);
    public delegate void VNCViewerRotationCallbackHandler(IVNCViewerEvents viewer, VNCRotation rotation);

    /// <summary>
    /// The events of a viewer. They are raised from the viewer's own reader thread.
    /// </summary>
    public interface IVNCViewerEvents
    {
        event VNCViewerStatusCallbackHandler OnStatusCallback;
        event VNCViewerServerInitCallbackHandler OnServerInitCallback;
        event VNCViewerPixelFormatChangedCallbackHandler OnPixelFormatChangedCallback;
        event VNCViewerDesktopResizeCallbackHandler OnDesktopResizeCallback;
        event VNCViewerColorMapChangedCallbackHandler OnColorMapChangedCallback;
        event VNCViewerImageRectangleCallbackHandler OnImageRectangleCallback;
        event VNCViewerCopyRectangleCallbackHandler OnCopyRectangleCallback;
        event VNCViewerFillRectangleCallbackHandler OnFillRectangleCallback;
        event VNCViewerServerCutTextCallbackHandler OnServerCutTextCallback;
        event VNCViewerRotationCallbackHandler OnRotationCallback;
    }

    public interface IVNCViewer : IVNCViewerEvents, IDisposable
    {
        /// <summary>
        /// Connects to "host", "host:display" or "host::port" in the background.
        /// </summary>
        void Start(string serverName);
        void Stop();
        void SetPixelFormat(VNCPixelFormat pixelFormat);
        void SetParameter(string name, string value);
        string GetParameter(string name);
        int GetProperty(VNCViewerProperty property);
        bool DisplayUpdatesEnabled { get; set; }
        void RotateDesktop(VNCRotation rotation);
        void SendKeyEvent(VNCKeyEventType type, uint keySymbol);
        void SendPointerEvent(VNCPointerDeviceButton buttonMask, Point point);
        /// <summary>
        /// Sends a key as a scancode; returns 1 when it was sent, 0 otherwise.
        /// </summary>
        byte SendUSBKeyEvent(VNCKeyEventType type, uint usbScancode);
        void SendClientCutText(string text);
    }
}
