namespace EldaLio.VNCViewerControl
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using System.Drawing;
    using System.Runtime.InteropServices;

    using EldaLio.VNCViewerSDK;
    using System.Threading;

    public partial class VNCViewerControl : Panel
    {
        /// <summary>
        /// This flag is static, so it is shared by every instance of the control.
        /// </summary>
        public static bool relativePointerMode = false;

        private IVNCViewer viewer;
        private PixelBuffer pixelBuffer;
        private PixelBufferPixelBox pixelBufferPictureBox;

        private ViewerPixelFormat desiredPixelFormat = DefaultPixelFormat;
        private ViewerPixelFormat currentPixelFormat = 0;
        private Size serverDesktopSize = new Size(0, 0);
        private int resizeTimeout = 0;
        private bool relativePointerMonitor = false;
        public bool useScancodeExtension = false;
        private string lastClipboardText = null;

        public static readonly bool runningUnderWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        public static readonly bool runningUnderMono = Type.GetType("System.MonoType", false) != null;

        private Rectangle invalidRectangle = Rectangle.Empty;
        private int invalidationTimeout = 0;

        private WMKeyMessageFilter filter;

        #region Component Designer generated variables

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Timer resizeTimer;
        private System.Windows.Forms.Timer invalidationTimer;

        #endregion

        public VNCViewerControl()
        {
            // This call is required by the Windows Form Designer.
            this.InitializeComponent();

            // Create an instance of the Viewer
            this.viewer = VNCViewerSDK.CreateViewer(false);

            // Register callbacks
            this.viewer.SetPixelFormat(PixelBuffer.SupportedPixelFormats[desiredPixelFormat]);
            this.viewer.OnStatusCallback += new VNCViewerStatusCallbackHandler(StatusCallback);
            this.viewer.OnServerInitCallback += new VNCViewerServerInitCallbackHandler(ServerInitCallback);
            this.viewer.OnPixelFormatChangedCallback += new VNCViewerPixelFormatChangedCallbackHandler(PixelFormatChangedCallback);
            this.viewer.OnDesktopResizeCallback += new VNCViewerDesktopResizeCallbackHandler(DesktopResizeCallback);
            this.viewer.OnColorMapChangedCallback += new VNCViewerColorMapChangedCallbackHandler(ColorMapChangedCallback);
            this.viewer.OnImageRectangleCallback += new VNCViewerImageRectangleCallbackHandler(ImageRectangleCallback);
            this.viewer.OnCopyRectangleCallback += new VNCViewerCopyRectangleCallbackHandler(CopyRectangleCallback);
            this.viewer.OnFillRectangleCallback += new VNCViewerFillRectangleCallbackHandler(FillRectangleCallback);
            this.viewer.OnServerCutTextCallback += new VNCViewerServerCutTextCallbackHandler(ServerCutTextCallback);
            this.viewer.OnRotationCallback += new VNCViewerRotationCallbackHandler(RotationCallback);

            // Default to using only the Server's local cursor.
            this.viewer.SetParameter("UseLocalCursor", "0");

            // The filter is created once and registered only while a picture box exists.
            this.filter = new WMKeyMessageFilter(this);
        }

        //
        // Public API
        //

        public void RefreshScreen()
        {
            this.DisplayUpdatesEnabled = true;
            this.pixelBufferPictureBox.Invalidate();
        }
 
        public void RotateDesktop()
        {
            VNCRotation currentRotation = PixelBufferPixelBox.currentRotation;
            // Rotation steps through the enum values in order and wraps from Left back to None.
            // The new value only requests the rotation; the local display is rotated later, when
            // RotationCallback reports it.
            currentRotation = (currentRotation == VNCRotation.Left ? VNCRotation.None : currentRotation + 1);
            viewer.RotateDesktop(currentRotation);
        }

        /// <summary>
        /// Gets an interface that allows Events to be registered for a viewer.
        /// </summary>
        public IVNCViewerEvents ViewerEvents
        {
            get { return this.viewer; }
        }

        /// <summary>
        /// Gets an interface that allows the IVNCViewer object to be accessed directly.
        /// Use this accessor to execute any methods that aren't exposed through the VNCViewerControl.
        /// </summary>
        public IVNCViewer Viewer
        {
            get { return this.viewer; }
        }

        /// <summary>
        /// A static method for getting the Viewer's Default pixel format.
        /// </summary>
        public static ViewerPixelFormat DefaultPixelFormat
        {
            get { return PixelBuffer.DefaultPixelFormat; }
        }

        /// <summary>
        /// Gets or sets whether display updates are enabled or disabled in the Viewer SDK.
        /// </summary>
        public bool DisplayUpdatesEnabled
        {
            get { return this.viewer.DisplayUpdatesEnabled; }
            set { this.viewer.DisplayUpdatesEnabled = value; }
        }

        /// <summary>
        /// Connect to the specified VNC Server.
        /// </summary>
        /// <param name="serverName">
        /// A string that can be resolved to a hostname or IP address,
        /// with optional :&lt;display&gt; or ::&lt;tcp_port&gt;.
        /// If a hostname or IP address is not specified then "localhost" will be used.
        /// If a display or tcp_port is not specified then "0" will be used.
        /// </param>
        /// <exception cref="VncException">A problem has occurred setting up the connection.</exception>
        public void Connect(string serverName)
        {
            this.viewer.Start(serverName);
        }

        /// <summary>
        /// Disconnect from the VNC Server.
        /// </summary>
        /// <exception cref="VncException">A problem has occurred trying to close down the connection gracefully.</exception>
        public void Disconnect()
        {
            this.viewer.Stop();
        }

        /// <summary>
        /// Set a parameter in the Viewer SDK.
        /// </summary>
        /// <param name="name">Name of the Parameter.</param>
        /// <param name="value">Value of the Parameter to be set.</param>
        public void SetParameter(string name, string value)
        {
            this.viewer.SetParameter(name, value);
        }

        /// <summary>
        /// Get the current value of a Parameter from the Viewer SDK.
        /// </summary>
        /// <param name="name">Name of the Parameter to retrieve.</param>
        /// <returns>Current value of the Parameter.</returns>
        public string GetParameter(string name)
        {
            return this.viewer.GetParameter(name);
        }

        /// <summary>
        /// Gets a property from the Viewer SDK.
        /// </summary>
        /// <param name="property">The Property to read from the Viewer SDK.</param>
        /// <returns>Value of the requested Property.</returns>
        public int GetProperty(VNCViewerProperty property)
        {
            return this.viewer.GetProperty(property);
        }

        /// <summary>
        /// Set the desired Pixel Format that the Viewer should use to decode pixel data.
        /// </summary>
        /// <param name="pixelFormat">The desired Pixel Format.</param>
        /// <exception cref="UnsupportedPixelFormatException">Unsupported Pixel Format.</exception>
        /// <exception cref="VncException">A problem has occurred updating the Pixel Format.</exception>
        public void SetPixelFormat(ViewerPixelFormat pixelFormat)
        {
            if (!PixelBuffer.SupportedPixelFormats.ContainsKey(pixelFormat))
            {
                throw new UnsupportedPixelFormatException(pixelFormat);
            }
            // The SDK is updated before the field, so if SetPixelFormat throws, desiredPixelFormat
            // keeps its previous value.
            this.viewer.SetPixelFormat(PixelBuffer.SupportedPixelFormats[pixelFormat]);
            this.desiredPixelFormat = pixelFormat;
        }

        /// <summary>
        /// Get the array of Supported Pixel Formats.
        /// </summary>
        public static ViewerPixelFormat[] SupportedPixelFormats
        {
            get
            {
                // Sort the Pixel Formats
                List<ViewerPixelFormat> result = new List<ViewerPixelFormat>(PixelBuffer.SupportedPixelFormats.Keys);
                result.Sort(ComparePixelFormats);
                return result.ToArray();
            }
        }

        public Size ServerDesktopDisplaySize
        {
            get
            {
                // Returns the displayed size, which may be scaled, or an empty size when no
                // picture box exists.
                return (pixelBufferPictureBox != null ? pixelBufferPictureBox.Size : new Size(0,0));
            }
        }


        /// <summary>
        /// Checks for any changes in the local clipboard.
        /// If the clipboard text has changed, sends it to the server.
        /// </summary>
        public void CheckLocalClipboard()
        {
            if (Clipboard.ContainsText())
            {
                string text = Clipboard.GetText();
                // Text is sent only when it differs from the last text sent or received, so
                // repeated polling does not resend it. Clearing lastClipboardText when the
                // clipboard has no text means the same text copied again is sent again.
                if (text != lastClipboardText)
                {
                    viewer.SendClientCutText(text);
                    lastClipboardText = text;
                }
            }
            else
            {
                lastClipboardText = null;
            }
        }

        /// <summary>
        /// How long to wait between invalidating the screen.
        /// </summary>
        /// <value>The invalidation timeout. 0 disables timer invalidations.</value>
        public int InvalidationTimeout
        {
            get
            {
                return invalidationTimeout;
            }
            set
            {
                invalidationTimeout = value;
                // The interval is only written while the timer is idle, so a running cycle keeps
                // its old period. A value of 0 is stored but leaves the interval unchanged, and
                // InvalidateServerDesktop then invalidates immediately instead.
                if (value > 0 && !invalidationTimer.Enabled)
                {
                    invalidationTimer.Interval = value;
                }
            }
        }

        /// <summary>
        /// Enable or disable relative pointer mode.
        /// </summary>
        public void EnableRelativePointerMode(bool enable)
        {
            if (enable)
            {
                relativePointerMode = true;
                viewer.SetParameter("RelativePtr", "1");
            }
            else
            {
                relativePointerMode = false;
                viewer.SetParameter("RelativePtr", "0");
            }
        }

        /// <summary>
        /// Called when the user asks to toggle relative pointer mode.
        /// </summary>
        public void ToggleRelativePointerMode()
        {
            string status = viewer.GetParameter("RelativePtr");
            // Any value other than "0" counts as enabled, so the toggle switches it off.
            if (status == "0")
            {
                relativePointerMode = true;
                viewer.SetParameter("RelativePtr", "1");
                MessageBox.Show("Relative Mouse motion is enabled",
                    "Relative Pointer",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);
            }
            else
            {
                relativePointerMode = false;
                viewer.SetParameter("RelativePtr", "0");
                MessageBox.Show("Relative Mouse motion is disabled",
                    "Relative Pointer",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Set to true when the control should be in relative pointer mode.
        /// </summary>
        public bool RelativePointerMonitor
        {
            get
            {
                return relativePointerMonitor;
            }
            set
            {
                // Setting the monitor also switches relative mode itself to the same state.
                relativePointerMonitor = value;
                EnableRelativePointerMode(value);
            }
        }

        /// <summary>
        /// true if we should send Scancodes.
        /// </summary>
        public bool UseScancodeExtension
        {
            get
            {
                return useScancodeExtension;
            }
            set
            {
                useScancodeExtension = value;
                if (useScancodeExtension)
                {
                    viewer.SetParameter("UseScancode", "1");
                }
                else
                {
                    viewer.SetParameter("UseScancode", "0");
                }
            }
        }

        //
        // Size to wait between receiving resize commands and
        // recalculating the PixelBufferRectangle. Useful for
        // not updating the pictureboxes if the control is being
        // resized rapidly and they could be redrawn unnecessarily.
        // Default is 0.
        //
        public int ResizeTimeout
        {
            get
            {
                return resizeTimeout;
            }
            set
            {
                resizeTimeout = value;
            }
        }

        //
        // Overrides
        //

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // A positive ResizeTimeout debounces resizing. Each resize restarts the timer, so the
            // layout is only recalculated once resizing has paused for that long.
            if (resizeTimeout > 0)
            {
                resizeTimer.Stop();
                resizeTimer.Interval = resizeTimeout;
                resizeTimer.Start();
            }
            else
            {
                CalculatePixelBufferRectangle();
            }
        }

        //
        // Delegates
        //

        private void StatusCallback(IVNCViewerEvents viewer, VNCViewerStatus status, string closeReason)
        {
            // SDK callbacks are marshalled onto the UI thread with BeginInvoke, because they
            // modify controls and the pixel buffer. Every callback below follows the same pattern.
            this.BeginInvoke(new StatusDelegate(Status), new object[] {status, closeReason});
        }

        private delegate void StatusDelegate(VNCViewerStatus status, string closeReason);
        private void Status(VNCViewerStatus status, string closeReason)
        {
            // Any status report tears down the display and resets the desktop size and format. A
            // later server init or format change then builds them again.
            DestroyPixelBuffer();
            this.serverDesktopSize = new Size(0, 0);
            this.currentPixelFormat = 0;
        }

        private void ServerInitCallback(IVNCViewerEvents viewer, Size size, string desktopName, VNCPixelFormat serverNativePixelFormat)
        {
            this.BeginInvoke(new ServerInitDelegate(ServerInit), new object[] {size, serverNativePixelFormat});
        }

        private delegate void ServerInitDelegate(Size size, VNCPixelFormat serverNativePixelFormat);
        private void ServerInit(Size size, VNCPixelFormat serverNativePixelFormat)
        {
            ViewerPixelFormat pixelFormat = PixelBuffer.ConvertPixelFormat(serverNativePixelFormat);

            this.serverDesktopSize = size;
            PixelBufferPixelBox.serverDesktopBounds = new System.Drawing.Rectangle(0, 0, size.Width, size.Height);

            // A back buffer is created at server init only when the server's native format already
            // matches the desired one. Otherwise the buffer is built later, when the pixel-format
            // change arrives.
            if (pixelFormat == this.desiredPixelFormat)
            {
                // Create the back buffer to display the change in pixel format
                CreatePixelBuffer(pixelFormat);
            }
        }

        private void PixelFormatChangedCallback(IVNCViewerEvents sender, VNCPixelFormat newVncPixelFormat)
        {
            this.BeginInvoke(new PixelFormatChangedDelegate(PixelFormatChanged), new object[] {newVncPixelFormat});
        }

        private delegate void PixelFormatChangedDelegate(VNCPixelFormat newVncPixelFormat);
        private void PixelFormatChanged(VNCPixelFormat newVncPixelFormat)
        {
            ViewerPixelFormat newPixelFormat = 0;

            // We can't differentiate between RGB and BGR at the server.
            // Only the client knows whether it is endian-native or not.
            if (this.desiredPixelFormat == ViewerPixelFormat.RGBA8888 &&
                PixelBuffer.ConvertPixelFormat(newVncPixelFormat) == ViewerPixelFormat.BGRA8888)
            {
                // The pixel format has changed due to some external agency
                // (e.g. the user changed the desktop color depth). Since the
                // desired pixel format is big-endian RGBA, set that.
                newPixelFormat = ViewerPixelFormat.RGBA8888;
            }
            else
            {
                newPixelFormat = PixelBuffer.ConvertPixelFormat(newVncPixelFormat);
            }

            // A format that ConvertPixelFormat maps to 0 is unsupported, so the buffer is torn
            // down instead of rebuilt.
            if (newPixelFormat != 0)
            {
                CreatePixelBuffer(newPixelFormat);
            }
            else
            {
                DestroyPixelBuffer();
            }
        }

        private void DesktopResizeCallback(IVNCViewerEvents sender, Size size)
        {
            this.BeginInvoke(new DesktopResizeDelegate(DesktopResize), new object[] {size});
        }

        private delegate void DesktopResizeDelegate(Size newSize);
        private void DesktopResize(Size newSize)
        {
            // This is the new actual desktop size the server is sending, i.e. not rotated. Whenever
            // we want to use the new servers desktop size in an unrotated state, use this
            PixelBufferPixelBox.serverDesktopBounds = new System.Drawing.Rectangle(0, 0, newSize.Width, newSize.Height);

            // This is the newly rotated servers desktop size. This is the point we need to use 
            // when pixels are sent by the server.
            this.serverDesktopSize = PixelBufferPixelBox.Rotator(PixelBufferPixelBox.serverDesktopBounds.Size, PixelBufferPixelBox.currentRotation);

            if (pixelBuffer != null)
            {
                // Resized frame buffer using newSize (not rotated)
                PixelBuffer oldBuffer = pixelBuffer;
                // The new buffer is built from the old one before DestroyPixelBuffer disposes the
                // old buffer, so the existing image can carry over into the resized buffer.
                PixelBuffer newBuffer = new PixelBuffer(this, oldBuffer, PixelBufferPixelBox.serverDesktopBounds.Size);
                DestroyPixelBuffer();
                pixelBuffer = newBuffer;

                // If any rotation has occurred on the original layout, rotate again so the resized
                // screen is rotated the same way.
                VNCRotation currentRotation = PixelBufferPixelBox.currentRotation;
                // The buffer and the picture box are both rebuilt unrotated, so the current
                // rotation has to be applied to each of them again.
                pixelBuffer.RotateDesktop(currentRotation); // Rotate again

                // Resized picture box now built with rotated settings.
                pixelBufferPictureBox = new PixelBufferPixelBox(viewer, pixelBuffer);
                pixelBufferPictureBox.RotateDesktop(currentRotation); // Rotate again
                this.Controls.Add(pixelBufferPictureBox);
                // DestroyPixelBuffer removed the key filter, so it must be added again along with
                // the new picture box. The same pairing holds in CreatePixelBuffer and
                // rotateDesktop.
                Application.AddMessageFilter(filter);
                CalculatePixelBufferRectangle();

                // Force-redraw (invalidate) the current screen
                RefreshScreen();
            }
        }

        private void rotateDesktop(VNCRotation rotation)
        {
            this.serverDesktopSize = PixelBufferPixelBox.Rotator(PixelBufferPixelBox.serverDesktopBounds.Size, rotation);

            if (pixelBuffer != null)
            {
                // Frame buffer rebuilt using the unrotated size
                PixelBuffer oldBuffer = pixelBuffer;
                PixelBuffer newBuffer = new PixelBuffer(this, oldBuffer, PixelBufferPixelBox.serverDesktopBounds.Size);
                DestroyPixelBuffer();
                pixelBuffer = newBuffer;
                pixelBuffer.RotateDesktop(rotation);

                // Picture box now built with rotated settings.
                pixelBufferPictureBox = new PixelBufferPixelBox(viewer, pixelBuffer);
                pixelBufferPictureBox.RotateDesktop(rotation);
                this.Controls.Add(pixelBufferPictureBox);
                Application.AddMessageFilter(filter);
                CalculatePixelBufferRectangle();

                // Force-redraw (invalidate) the current screen
                RefreshScreen();
            }
        }

        private void ColorMapChangedCallback(IVNCViewerEvents sender, System.Drawing.Color[] colorMap)
        {
            this.BeginInvoke(new ColorMapChangedDelegate(colorMapChanged), new object[] {colorMap});
        }

        private delegate void ColorMapChangedDelegate(System.Drawing.Color[] colorMap);
        private void colorMapChanged(System.Drawing.Color[] colorMap)
        {
            if (pixelBuffer != null)
            {
                pixelBuffer.colorMapChanged(colorMap);
            }
        }

        private void ImageRectangleCallback(IVNCViewerEvents sender, Rectangle rectangle, IntPtr pixelData, int pixelDataLength)
        {
            // The SDK's native pointer is copied into a managed array before BeginInvoke, since
            // the UI thread handles the data later and cannot rely on the pointer still being
            // valid then.
            byte[] pixels = new byte[pixelDataLength];
            Marshal.Copy(pixelData, pixels, 0, pixelDataLength);
            this.BeginInvoke(new ImageRectangleDelegate(imageRectangle), new object[] {rectangle, pixels});
        }

        private delegate void ImageRectangleDelegate(Rectangle rectangle, byte[] pixelData);
        private void imageRectangle(Rectangle rectangle, byte[] pixelData)
        {
            if (pixelBuffer != null)
            {
                pixelBuffer.imageRectangle(rectangle, pixelData);
            }
        }

        private void CopyRectangleCallback(IVNCViewerEvents sender, Rectangle destination, Point source)
        {
            this.BeginInvoke(new CopyRectangleDelegate(copyRectangle), new object[]{destination, source});
        }

        private delegate void CopyRectangleDelegate(Rectangle destination, Point source);
        private void copyRectangle(Rectangle destination, Point source)
        {
            if (pixelBuffer != null)
            {
                pixelBuffer.copyRectangle(destination, source);
            }
        }

        private void FillRectangleCallback(IVNCViewerEvents sender, Rectangle rectangle, IntPtr pixelData, int pixelDataLength)
        {
            byte[] pixel = new byte[pixelDataLength];
            Marshal.Copy(pixelData, pixel, 0, pixelDataLength);
            this.BeginInvoke(new FillRectangleDelegate(fillRectangle), new object[] {rectangle, pixel});
        }

        private delegate void FillRectangleDelegate(Rectangle rectangle, byte[] pixel);
        private void fillRectangle(Rectangle rectangle, byte[] pixel)
        {
            if (pixelBuffer != null)
            {
                pixelBuffer.fillRectangle(rectangle, pixel);
            }
        }

        private void ServerCutTextCallback(IVNCViewerEvents sender, string text)
        {
            this.BeginInvoke(new ServerCutTextDelegate(serverCutText), new object[] {text});
        }

        private delegate void ServerCutTextDelegate(string text);
        private void serverCutText(string text)
        {
            // The clipboard takes no empty text, so empty text from the server clears it. The text
            // is kept as the last one sent, so CheckLocalClipboard does not send it back.
            if (text.Length == 0)
            {
                Clipboard.Clear();
            }
            else
            {
                Clipboard.SetText(text);
            }
            lastClipboardText = text;
        }

        private void RotationCallback(IVNCViewerEvents sender, VNCRotation rotation)
        {
            this.BeginInvoke(new RotationDelegate(rotateDesktop), new object[] { rotation });
        }

        private delegate void RotationDelegate(VNCRotation rotation);

        private void invalidationTimer_Tick(object sender, EventArgs e)
        {
            invalidationTimer.Stop();
            InvalidateServerDesktopNow(invalidRectangle);
            invalidRectangle = Rectangle.Empty;
        }

        private void resizeTimer_Tick(object sender, EventArgs e)
        {
            resizeTimer.Stop();
            CalculatePixelBufferRectangle();
        }

        ~VNCViewerControl()
        {
            // The finalizer also detaches the SDK callbacks and stops the viewer. Cleanup sets
            // each member to null after releasing it, so a second call from Dispose has no effect.
            Cleanup();
        }

        private void Cleanup()
        {
            // The key filter goes with the control, also when a picture box still exists.
            Application.RemoveMessageFilter(filter);
            if (viewer != null)
            {
                this.viewer.OnStatusCallback -= new VNCViewerStatusCallbackHandler(StatusCallback);
                this.viewer.OnServerInitCallback -= new VNCViewerServerInitCallbackHandler(ServerInitCallback);
                this.viewer.OnPixelFormatChangedCallback -= new VNCViewerPixelFormatChangedCallbackHandler(PixelFormatChangedCallback);
                this.viewer.OnDesktopResizeCallback -= new VNCViewerDesktopResizeCallbackHandler(DesktopResizeCallback);
                this.viewer.OnColorMapChangedCallback -= new VNCViewerColorMapChangedCallbackHandler(ColorMapChangedCallback);
                this.viewer.OnImageRectangleCallback -= new VNCViewerImageRectangleCallbackHandler(ImageRectangleCallback);
                this.viewer.OnCopyRectangleCallback -= new VNCViewerCopyRectangleCallbackHandler(CopyRectangleCallback);
                this.viewer.OnFillRectangleCallback -= new VNCViewerFillRectangleCallbackHandler(FillRectangleCallback);
                this.viewer.OnRotationCallback -= new VNCViewerRotationCallbackHandler(RotationCallback);

                viewer.Stop();
                // OnServerCutTextCallback is not detached here, unlike the other handlers.
                viewer.Dispose();
                viewer = null;
            }

            if (invalidationTimer != null)
            {
                invalidationTimer.Stop();
                invalidationTimer.Dispose();
                invalidationTimer = null;
            }

            if (resizeTimer != null)
            {
                resizeTimer.Stop();
                resizeTimer.Dispose();
                resizeTimer = null;
            }
        }

        //
        // The following methods are specific to this library.
        //

        internal void InvalidateServerDesktop()
        {
            // The full desktop is invalidated using the rotated size.
            InvalidateServerDesktop(Rectangle.FromLTRB(0, 0, serverDesktopSize.Width, serverDesktopSize.Height));
        }

        internal void InvalidateServerDesktop(Rectangle r)
        {
            if (pixelBufferPictureBox != null)
            {
                if (invalidationTimeout == 0)
                {
                    InvalidateServerDesktopNow(r);
                }
                else
                {
                    // Updates arriving within one timer period are merged into a single bounding
                    // rectangle. The tick handler then invalidates that area once and resets it to
                    // Empty.
                    invalidRectangle = Rectangle.Union(invalidRectangle, r);

                    // The interval is set only when a wait cycle begins. Later updates in the same
                    // cycle do not restart the timer, so the first update in a burst is never
                    // delayed by more than one timeout.
                    if (!invalidationTimer.Enabled)
                    {
                        // Just started. Begin wait cycle
                        invalidationTimer.Interval = invalidationTimeout;
                        invalidationTimer.Start();
                    }
                }
            }
        }

        private void InvalidateServerDesktopNow(Rectangle r)
        {
            // Rotate the Rectangle first.
            r = PixelBufferPixelBox.Rotate(r, PixelBufferPixelBox.serverDesktopBounds);

            // The picture box only differs in size from the server desktop when
            // CalculatePixelBufferRectangle chose Zoom mode. Then the dirty rectangle, given in
            // server pixels, must be mapped into picture-box pixels.
            if (pixelBufferPictureBox.Size != serverDesktopSize)
            {
                // Determine how much the server's desktop image is scaled in the picture box, so we only invalidate the image inside the picture box
                double scaleWidth = (double)pixelBufferPictureBox.Width / serverDesktopSize.Width;
                // The origin is pulled back one pixel and the size padded by two, so rounding
                // during scaling cannot leave a stale edge. The results are clamped so they never
                // go below zero or beyond the box.
                r.X = Math.Max((int)(r.X * scaleWidth) - 1, 0);
                r.Y = Math.Max((int)(r.Y * scaleWidth) - 1, 0);
                r.Width = Math.Min((int)Math.Ceiling(r.Width * scaleWidth) + 2, pixelBufferPictureBox.Width);
                r.Height = Math.Min((int)Math.Ceiling(r.Height * scaleWidth) + 2, pixelBufferPictureBox.Height);
            }
            pixelBufferPictureBox.Invalidate(r);
        }

        private void CreatePixelBuffer(ViewerPixelFormat pixelFormat)
        {
            DestroyPixelBuffer();
            this.currentPixelFormat = pixelFormat;
            if (this.currentPixelFormat != 0)
            {
                pixelBuffer = new PixelBuffer(this, currentPixelFormat, serverDesktopSize);
                pixelBufferPictureBox = new PixelBufferPixelBox(viewer, pixelBuffer);
                this.Controls.Add(pixelBufferPictureBox);
                Application.AddMessageFilter(filter);
                CalculatePixelBufferRectangle();
            }
        }

        private void DestroyPixelBuffer()
        {
            if (pixelBufferPictureBox != null)
            {
                this.Controls.Remove(pixelBufferPictureBox);
                pixelBufferPictureBox.Image = null;
                pixelBufferPictureBox.Dispose();
                pixelBufferPictureBox = null;
                Application.RemoveMessageFilter(filter);
            }
            if (this.pixelBuffer != null)
            {
                pixelBuffer.Dispose();
                pixelBuffer = null;
            }

            // DestroyPixelBuffer always stops both timers, which keeps any pending tick from using
            // a picture box that no longer exists, and it always clears the current format.
            invalidationTimer.Stop();
            resizeTimer.Stop();
            this.currentPixelFormat = 0;
        }

        private void CalculatePixelBufferRectangle()
        {
            if (pixelBufferPictureBox != null)
            {
                Point newLocation = Point.Empty;
                Size newSize = Size.Empty;

                // When the whole desktop fits, it is shown unscaled and centred. For example, an
                // 800x600 desktop in a 1000x700 control sits at (100, 50).
                if (this.Width >= serverDesktopSize.Width && this.Height >= serverDesktopSize.Height)
                {
                    // The control is bigger than the screen - use normal mode and centre-justify the image
                    newLocation.X = (Width - serverDesktopSize.Width) / 2;
                    newLocation.Y = (Height - serverDesktopSize.Height) / 2;
                    newSize = serverDesktopSize;
                    pixelBufferPictureBox.SizeMode = PictureBoxSizeMode.Normal;
                }
                else
                {
                    // Otherwise the image is scaled to fit, limited by whichever side is tighter.
                    // For example, a 1920x1080 desktop (ratio about 1.78) in an 800x800 control
                    // (ratio 1) is fitted horizontally at 800x450, placed at Y 175.
                    double serverAspectRatio = (double)serverDesktopSize.Width / serverDesktopSize.Height;
                    double controlAspectRatio = (double)this.Width / this.Height;
                    if (serverAspectRatio < controlAspectRatio)
                    {
                        // Narrower than the control - fit vertically
                        newSize.Width = (int)(this.Height * serverAspectRatio);
                        newSize.Height = this.Height;
                        newLocation.X = (this.Width - newSize.Width) / 2;
                        newLocation.Y = 0;
                    }
                    else
                    {
                        // Wider than the control - fit horizontally
                        newSize.Width = this.Width;
                        newSize.Height = (int)(this.Width / serverAspectRatio);
                        newLocation.X = 0;
                        newLocation.Y = (this.Height - newSize.Height) / 2;
                    }
                    pixelBufferPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
                }

                // Location and Size are assigned only when they change, which avoids a needless
                // relayout and repaint on every resize.
                if (newLocation != pixelBufferPictureBox.Location || newSize != pixelBufferPictureBox.Size)
                {
                    pixelBufferPictureBox.Location = newLocation;
                    pixelBufferPictureBox.Size = newSize;
                }
            }
        }

        private static int ComparePixelFormats(ViewerPixelFormat lhs, ViewerPixelFormat rhs)
        {
            // Both arguments must be keys of SupportedPixelFormats, or the lookup throws. Formats
            // are ordered by depth, then the true-colour flag, then the red, green and blue
            // maximums.
            VNCPixelFormat lhsFormat = PixelBuffer.SupportedPixelFormats[lhs];
            VNCPixelFormat rhsFormat = PixelBuffer.SupportedPixelFormats[rhs];
            if (lhsFormat.depth != rhsFormat.depth)
            {
                return lhsFormat.depth.CompareTo(rhsFormat.depth);
            }
            if (lhsFormat.trueColorFlag != rhsFormat.trueColorFlag)
            {
                return lhsFormat.trueColorFlag.CompareTo(rhsFormat.trueColorFlag);
            }
            if (lhsFormat.redMax != rhsFormat.redMax)
            {
                return lhsFormat.redMax.CompareTo(rhsFormat.redMax);
            }
            if (lhsFormat.greenMax != rhsFormat.greenMax)
            {
                return lhsFormat.greenMax.CompareTo(rhsFormat.greenMax);
            }
            if (lhsFormat.blueMax != rhsFormat.blueMax)
            {
                return lhsFormat.blueMax.CompareTo(rhsFormat.blueMax);
            }
            return 0;
        }

        /// <summary>
        /// Intercept WM_KEY[UP|DOWN] messages and convert them to Scancodes if
        /// we are configured to do so.
        /// </summary>
        public class WMKeyMessageFilter : IMessageFilter
        {
            private const int WM_KEYDOWN = 0x100;
            private const int WM_KEYUP = 0x101;
            private const int WM_SYSKEYDOWN = 0x0104;
            private const int WM_SYSKEYUP = 0x0105;
            private const int VK_F8 = 0x77;

            private VNCViewerControl viewerControl;

            public WMKeyMessageFilter(VNCViewerControl viewerControl)
            {
                this.viewerControl = viewerControl;
            }

            public unsafe bool PreFilterMessage(ref Message m)
            {
                if (m.Msg == WM_KEYDOWN ||
                    m.Msg == WM_KEYUP ||
                    m.Msg == WM_SYSKEYDOWN ||
                    m.Msg == WM_SYSKEYUP)
                {
                    // F8 toggles relative mode only while the monitor flag is set. The toggle runs
                    // before the scancode check, so it works with or without the scancode
                    // extension, and the F8 key itself is still passed on or filtered like any
                    // other key.
                    if (viewerControl.relativePointerMonitor)
                    {
                        if ((m.Msg == WM_KEYDOWN || m.Msg == WM_SYSKEYDOWN) &&
                            (m.WParam.ToInt32() == VK_F8))
                        {
                            viewerControl.ToggleRelativePointerMode();
                        }
                    }
                    // Without the scancode extension every key message is left for normal
                    // handling, and the SDK receives keys through its own path.
                    if (!viewerControl.useScancodeExtension)
                    {
                        return false;
                    }
                    // Only the packed lParam of the key message goes to the scancode lookup; the
                    // pointer-sized value is narrowed to 32 bits through a void pointer. A result
                    // of uint.MaxValue marks a key with no USB scancode, and such keys fall
                    // through unfiltered.
                    uint result = VNCViewerSDK.WMKeyToUSBScancode((uint)(UIntPtr)(void*)m.LParam);
                    if (result != uint.MaxValue)
                    {
                        // This is a known key
                        VNCKeyEventType type = VNCKeyEventType.UP;
                        if ((m.Msg == WM_KEYDOWN) ||
                            (m.Msg == WM_SYSKEYDOWN))
                        {
                            type = VNCKeyEventType.KeyDown;
                        }
                        byte filterEvent = viewerControl.viewer.SendUSBKeyEvent(
                            type, result);
                        // Returning true swallows the message so Windows Forms never sees it; that
                        // happens only when the SDK reports 1 from SendUSBKeyEvent. Any other
                        // value lets the key reach local controls as well.
                        return (filterEvent == 1);
                    }
                }
                return false;
            }
        }
    }
}
