// Stands in for the maker's closed viewer SDK: an RFB 3.8 client over TCP that does the work the
// control asks of the SDK, written from the control's calls and RFC 6143. See README.md.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace EldaLio.VNCViewerSDK
{
    /// <summary>
    /// An RFB client with the None security type, Raw, CopyRect and RRE rectangles, colour maps,
    /// server cut text and the DesktopSize and QEMU extended key event pseudo-encodings. Messages
    /// are read on a thread of its own, which raises the events; every write, and the state the
    /// writers share, is guarded by one lock.
    /// </summary>
    internal class VNCViewer : IVNCViewer
    {
        private const int encodingRaw = 0;
        private const int encodingCopyRect = 1;
        private const int encodingRRE = 2;
        private const int encodingCursor = -239;
        private const int encodingDesktopSize = -223;
        private const int encodingQEMUKeyEvent = -258;

        private static readonly Encoding latin1 = Encoding.GetEncoding(28591);

        public event VNCViewerStatusCallbackHandler OnStatusCallback;
        public event VNCViewerServerInitCallbackHandler OnServerInitCallback;
        public event VNCViewerPixelFormatChangedCallbackHandler OnPixelFormatChangedCallback;
        public event VNCViewerDesktopResizeCallbackHandler OnDesktopResizeCallback;
        public event VNCViewerColorMapChangedCallbackHandler OnColorMapChangedCallback;
        public event VNCViewerImageRectangleCallbackHandler OnImageRectangleCallback;
        public event VNCViewerCopyRectangleCallbackHandler OnCopyRectangleCallback;
        public event VNCViewerFillRectangleCallbackHandler OnFillRectangleCallback;
        public event VNCViewerServerCutTextCallbackHandler OnServerCutTextCallback;
        public event VNCViewerRotationCallbackHandler OnRotationCallback;

        private readonly bool shared;
        private readonly object sync = new object();
        private readonly Dictionary<string, string> parameters = new Dictionary<string, string>
        {
            { "RelativePtr", "0" }, { "UseScancode", "0" }, { "UseLocalCursor", "1" },
        };

        private Thread reader;
        // The synchronization context of the thread that called Start.
        private SynchronizationContext context;
        private TcpClient client;
        private volatile bool stopping;
        // Set from ServerInit to the end of the connection.
        private NetworkStream stream;
        private VNCPixelFormat pixelFormat;
        // The format given to SetPixelFormat, and whether this connection has yet to send it.
        private VNCPixelFormat requestedPixelFormat;
        private bool pixelFormatPending;
        private bool updateRequested;
        // A non-incremental request is unanswered until an update covers the desktop's origin.
        private bool fullUpdateRequested;
        private bool displayUpdatesEnabled = true;
        private bool qemuKeyEvents;
        private Size desktopSize;
        private Point pointer;
        private int framebufferUpdates;
        private Color[] colorMap = new Color[256];

        public VNCViewer(bool shared)
        {
            this.shared = shared;
        }

        public void Start(string serverName)
        {
            Stop();
            string host = serverName;
            int port = 5900;
            int colon = serverName.IndexOf(':');
            if (colon >= 0)
            {
                host = serverName.Substring(0, colon);
                port = serverName.IndexOf("::") == colon ? int.Parse(serverName.Substring(colon + 2))
                                                         : 5900 + int.Parse(serverName.Substring(colon + 1));
            }
            if (host.Length == 0)
            {
                host = "localhost";
            }
            lock (sync)
            {
                context = SynchronizationContext.Current;
                stopping = false;
                reader = new Thread(() => Run(host, port));
                reader.IsBackground = true;
                reader.Start();
            }
        }

        /// <summary>
        /// Closes the connection and waits for the reader thread, which reports the end.
        /// </summary>
        public void Stop()
        {
            Thread thread;
            lock (sync)
            {
                thread = reader;
                reader = null;
                stopping = true;
                if (client != null)
                {
                    client.Close();
                }
            }
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        public void SetPixelFormat(VNCPixelFormat pixelFormat)
        {
            lock (sync)
            {
                requestedPixelFormat = pixelFormat;
                pixelFormatPending = true;
                if (stream == null)
                {
                    return;
                }
                // RFC 6143 allows no SetPixelFormat while an update request is outstanding. An
                // incremental one may wait for a change for ever, so a full request makes the
                // server answer, and the format goes out after that update.
                if (!updateRequested)
                {
                    SendPixelFormat();
                }
                else if (!fullUpdateRequested)
                {
                    RequestUpdate(false);
                }
            }
        }

        public void SetParameter(string name, string value)
        {
            lock (sync)
            {
                parameters[name] = value;
            }
        }

        public string GetParameter(string name)
        {
            lock (sync)
            {
                string value;
                return parameters.TryGetValue(name, out value) ? value : null;
            }
        }

        public int GetProperty(VNCViewerProperty property)
        {
            lock (sync)
            {
                switch (property)
                {
                    case VNCViewerProperty.DesktopWidth:
                        return desktopSize.Width;
                    case VNCViewerProperty.DesktopHeight:
                        return desktopSize.Height;
                    case VNCViewerProperty.FramebufferUpdates:
                        return framebufferUpdates;
                }
                throw new ArgumentOutOfRangeException("property");
            }
        }

        /// <summary>
        /// While false, no updates are requested and rectangles still arriving are dropped;
        /// setting true asks for the whole desktop.
        /// </summary>
        public bool DisplayUpdatesEnabled
        {
            get { return displayUpdatesEnabled; }
            set
            {
                lock (sync)
                {
                    displayUpdatesEnabled = value;
                    if (value && stream != null)
                    {
                        RequestUpdate(false);
                    }
                }
            }
        }

        /// <summary>
        /// Reports the rotation; the control turns the display itself.
        /// </summary>
        public void RotateDesktop(VNCRotation rotation)
        {
            VNCViewerRotationCallbackHandler handler = OnRotationCallback;
            if (handler != null)
            {
                handler(this, rotation);
            }
        }

        public void SendKeyEvent(VNCKeyEventType type, uint keySymbol)
        {
            byte[] message = new byte[8];
            message[0] = 4;
            message[1] = (byte)(type == VNCKeyEventType.UP ? 0 : 1);
            PutU32(message, 4, keySymbol);
            lock (sync)
            {
                Write(message);
            }
        }

        /// <summary>
        /// Sends the pointer position and buttons. With the parameter RelativePtr "1" the point
        /// is an offset from the last position, and the result is kept on the desktop.
        /// </summary>
        public void SendPointerEvent(VNCPointerDeviceButton buttonMask, Point point)
        {
            lock (sync)
            {
                if (parameters["RelativePtr"] == "1")
                {
                    point = new Point(Math.Max(0, Math.Min(desktopSize.Width - 1, pointer.X + point.X)),
                                      Math.Max(0, Math.Min(desktopSize.Height - 1, pointer.Y + point.Y)));
                }
                pointer = point;
                byte[] message = new byte[6];
                message[0] = 5;
                message[1] = (byte)buttonMask;
                PutU16(message, 2, point.X);
                PutU16(message, 4, point.Y);
                Write(message);
            }
        }

        /// <summary>
        /// Sends the QEMU extended key event when the parameter UseScancode is "1" and the server
        /// announced the extension.
        /// </summary>
        public byte SendUSBKeyEvent(VNCKeyEventType type, uint usbScancode)
        {
            uint scancode = VNCViewerSDK.USBScancodeToXT(usbScancode);
            lock (sync)
            {
                if (parameters["UseScancode"] != "1" || !qemuKeyEvents || stream == null || scancode == uint.MaxValue)
                {
                    return 0;
                }
                byte[] message = new byte[12];
                message[0] = 255;
                PutU16(message, 2, type == VNCKeyEventType.UP ? 0 : 1);
                // An extended scancode is sent as its second byte with the top bit set.
                PutU32(message, 8, scancode > 0xFF ? 0x80 | (scancode & 0xFF) : scancode);
                Write(message);
                return 1;
            }
        }

        public void SendClientCutText(string text)
        {
            byte[] bytes = latin1.GetBytes(text);
            byte[] message = new byte[8 + bytes.Length];
            message[0] = 6;
            PutU32(message, 4, (uint)bytes.Length);
            bytes.CopyTo(message, 8);
            lock (sync)
            {
                Write(message);
            }
        }

        private void Run(string host, int port)
        {
            string reason;
            try
            {
                TcpClient tcp = new TcpClient();
                lock (sync)
                {
                    if (stopping)
                    {
                        return;
                    }
                    client = tcp;
                }
                tcp.Connect(host, port);
                tcp.NoDelay = true;
                Stream input = new BufferedStream(tcp.GetStream());
                Handshake(tcp.GetStream(), input);
                while (true)
                {
                    ReadMessage(input);
                }
            }
            catch (Exception exception)
            {
                reason = stopping ? "Stopped by the viewer" : exception.Message;
            }
            lock (sync)
            {
                if (client != null)
                {
                    client.Close();
                }
                client = null;
                stream = null;
                updateRequested = fullUpdateRequested = false;
                desktopSize = Size.Empty;
                qemuKeyEvents = false;
            }
            VNCViewerStatusCallbackHandler handler = OnStatusCallback;
            if (handler != null)
            {
                try
                {
                    handler(this, VNCViewerStatus.Disconnected, reason);
                }
                catch (InvalidOperationException)
                {
                    // The receiver is gone.
                }
            }
        }

        private void Handshake(NetworkStream output, Stream input)
        {
            if (!latin1.GetString(Read(input, 12)).StartsWith("RFB "))
            {
                throw new IOException("The server does not speak RFB");
            }
            output.Write(latin1.GetBytes("RFB 003.008\n"), 0, 12);
            byte[] securityTypes = Read(input, Read(input, 1)[0]);
            if (securityTypes.Length == 0)
            {
                throw new IOException(ReadString(input));
            }
            if (Array.IndexOf(securityTypes, (byte)1) < 0)
            {
                throw new IOException("The server requires authentication");
            }
            output.WriteByte(1);
            if (ReadU32(input) != 0)
            {
                throw new IOException(ReadString(input));
            }
            VNCViewerStatusCallbackHandler statusHandler = OnStatusCallback;
            if (statusHandler != null)
            {
                statusHandler(this, VNCViewerStatus.Connected, "");
                Pace();
            }

            output.WriteByte((byte)(shared ? 1 : 0));
            Size size = new Size(ReadU16(input), ReadU16(input));
            VNCPixelFormat nativePixelFormat = ReadPixelFormat(input);
            string desktopName = ReadString(input);
            lock (sync)
            {
                desktopSize = size;
                pixelFormat = nativePixelFormat;
                framebufferUpdates = 0;
            }
            VNCViewerServerInitCallbackHandler handler = OnServerInitCallback;
            if (handler != null)
            {
                handler(this, size, desktopName, nativePixelFormat);
                Pace();
            }

            lock (sync)
            {
                stream = output;
                pixelFormatPending = requestedPixelFormat != null;
                List<int> encodings = new List<int> { encodingCopyRect, encodingRaw, encodingRRE,
                                                      encodingDesktopSize, encodingQEMUKeyEvent };
                if (parameters["UseLocalCursor"] != "0")
                {
                    encodings.Add(encodingCursor);
                }
                byte[] message = new byte[4 + 4 * encodings.Count];
                message[0] = 2;
                PutU16(message, 2, encodings.Count);
                for (int i = 0; i < encodings.Count; i++)
                {
                    PutU32(message, 4 + 4 * i, (uint)encodings[i]);
                }
                Write(message);
                if (pixelFormatPending)
                {
                    SendPixelFormat();
                }
                else if (displayUpdatesEnabled)
                {
                    RequestUpdate(false);
                }
            }
            Pace();
        }

        private void ReadMessage(Stream input)
        {
            int type = Read(input, 1)[0];
            switch (type)
            {
                case 0:
                    ReadFramebufferUpdate(input);
                    break;
                case 1:
                    Read(input, 1);
                    int first = ReadU16(input);
                    int count = ReadU16(input);
                    if (first + count > colorMap.Length)
                    {
                        Array.Resize(ref colorMap, first + count);
                    }
                    for (int i = first; i < first + count; i++)
                    {
                        colorMap[i] = Color.FromArgb(ReadU16(input) >> 8, ReadU16(input) >> 8, ReadU16(input) >> 8);
                    }
                    VNCViewerColorMapChangedCallbackHandler colorMapHandler = OnColorMapChangedCallback;
                    if (colorMapHandler != null)
                    {
                        colorMapHandler(this, (Color[])colorMap.Clone());
                        Pace();
                    }
                    break;
                case 2:
                    // Bell: nothing to show.
                    break;
                case 3:
                    Read(input, 3);
                    string text = ReadString(input);
                    VNCViewerServerCutTextCallbackHandler cutTextHandler = OnServerCutTextCallback;
                    if (cutTextHandler != null)
                    {
                        cutTextHandler(this, text);
                        Pace();
                    }
                    break;
                default:
                    throw new IOException("Unknown message type " + type + " from the server");
            }
        }

        private void ReadFramebufferUpdate(Stream input)
        {
            Read(input, 1);
            int count = ReadU16(input);
            int bytesPerPixel;
            bool show;
            lock (sync)
            {
                bytesPerPixel = pixelFormat.bitsPerPixel / 8;
                show = displayUpdatesEnabled;
            }
            VNCViewerImageRectangleCallbackHandler imageHandler = OnImageRectangleCallback;
            VNCViewerFillRectangleCallbackHandler fillHandler = OnFillRectangleCallback;
            bool coversOrigin = false;
            for (int i = 0; i < count; i++)
            {
                Rectangle rectangle = new Rectangle(ReadU16(input), ReadU16(input), ReadU16(input), ReadU16(input));
                int encoding = (int)ReadU32(input);
                switch (encoding)
                {
                    case encodingRaw:
                        byte[] pixels = Read(input, rectangle.Width * rectangle.Height * bytesPerPixel);
                        if (show && imageHandler != null)
                        {
                            Pinned(pixels, data => imageHandler(this, rectangle, data, pixels.Length));
                            Pace();
                        }
                        break;
                    case encodingCopyRect:
                        Point source = new Point(ReadU16(input), ReadU16(input));
                        VNCViewerCopyRectangleCallbackHandler copyHandler = OnCopyRectangleCallback;
                        if (show && copyHandler != null)
                        {
                            copyHandler(this, rectangle, source);
                            Pace();
                        }
                        break;
                    case encodingRRE:
                        int subrectangles = (int)ReadU32(input);
                        byte[] background = Read(input, bytesPerPixel);
                        if (show && fillHandler != null)
                        {
                            Pinned(background, data => fillHandler(this, rectangle, data, background.Length));
                            Pace();
                        }
                        for (int j = 0; j < subrectangles; j++)
                        {
                            byte[] pixel = Read(input, bytesPerPixel);
                            Rectangle subrectangle = new Rectangle(rectangle.X + ReadU16(input), rectangle.Y + ReadU16(input),
                                                                   ReadU16(input), ReadU16(input));
                            if (show && fillHandler != null)
                            {
                                Pinned(pixel, data => fillHandler(this, subrectangle, data, pixel.Length));
                                Pace();
                            }
                        }
                        break;
                    case encodingCursor:
                        Read(input, rectangle.Width * rectangle.Height * bytesPerPixel + (rectangle.Width + 7) / 8 * rectangle.Height);
                        continue;
                    case encodingDesktopSize:
                        lock (sync)
                        {
                            desktopSize = rectangle.Size;
                        }
                        VNCViewerDesktopResizeCallbackHandler resizeHandler = OnDesktopResizeCallback;
                        if (resizeHandler != null)
                        {
                            resizeHandler(this, rectangle.Size);
                            Pace();
                        }
                        continue;
                    case encodingQEMUKeyEvent:
                        lock (sync)
                        {
                            qemuKeyEvents = true;
                        }
                        continue;
                    default:
                        throw new IOException("Unknown encoding " + encoding + " from the server");
                }
                coversOrigin |= rectangle.Contains(0, 0);
            }

            lock (sync)
            {
                framebufferUpdates++;
                fullUpdateRequested &= !coversOrigin;
                updateRequested = fullUpdateRequested;
                if (!updateRequested)
                {
                    if (pixelFormatPending)
                    {
                        SendPixelFormat();
                    }
                    else if (displayUpdatesEnabled)
                    {
                        RequestUpdate(true);
                    }
                }
            }
            Pace();
        }

        /// <summary>
        /// Sends the requested pixel format, reports it, and asks for the whole desktop in it.
        /// Called with the lock held and no update request outstanding.
        /// </summary>
        private void SendPixelFormat()
        {
            VNCPixelFormat format = requestedPixelFormat;
            pixelFormatPending = false;
            pixelFormat = format;
            byte[] message = new byte[20];
            message[4] = (byte)format.bitsPerPixel;
            message[5] = (byte)format.depth;
            message[6] = (byte)(format.bigEndian ? 1 : 0);
            message[7] = (byte)(format.trueColorFlag ? 1 : 0);
            PutU16(message, 8, format.redMax);
            PutU16(message, 10, format.greenMax);
            PutU16(message, 12, format.blueMax);
            message[14] = (byte)format.redShift;
            message[15] = (byte)format.greenShift;
            message[16] = (byte)format.blueShift;
            Write(message);
            VNCViewerPixelFormatChangedCallbackHandler handler = OnPixelFormatChangedCallback;
            if (handler != null)
            {
                handler(this, format);
            }
            if (displayUpdatesEnabled)
            {
                RequestUpdate(false);
            }
        }

        /// <summary>
        /// Asks for an update of the whole desktop. Called with the lock held.
        /// </summary>
        private void RequestUpdate(bool incremental)
        {
            byte[] message = new byte[10];
            message[0] = 3;
            message[1] = (byte)(incremental ? 1 : 0);
            PutU16(message, 6, desktopSize.Width);
            PutU16(message, 8, desktopSize.Height);
            Write(message);
            updateRequested = true;
            fullUpdateRequested |= !incremental;
        }

        /// <summary>
        /// Writes a message while connected. Called with the lock held; a failed write is left
        /// for the reader thread to report.
        /// </summary>
        private void Write(byte[] message)
        {
            try
            {
                if (stream != null)
                {
                    stream.Write(message, 0, message.Length);
                }
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Waits until the thread that called Start has handled what was posted to it so far;
        /// called on the reader thread after each event. The control posts every event to that
        /// thread, and Mono's Windows Forms can mix up the order of messages posted from another
        /// thread when many of them wait.
        /// </summary>
        private void Pace()
        {
            if (context == null)
            {
                return;
            }
            ManualResetEventSlim handled = new ManualResetEventSlim();
            context.Post(state => handled.Set(), null);
            while (!stopping && !handled.Wait(50))
            {
            }
        }

        /// <summary>
        /// Hands the address of the pinned pixels to the action.
        /// </summary>
        private static void Pinned(byte[] pixels, Action<IntPtr> action)
        {
            GCHandle pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                action(pin.AddrOfPinnedObject());
            }
            finally
            {
                pin.Free();
            }
        }

        private static VNCPixelFormat ReadPixelFormat(Stream input)
        {
            byte[] f = Read(input, 16);
            return new VNCPixelFormat(f[0], f[1], f[2] != 0, f[3] != 0, f[4] << 8 | f[5], f[6] << 8 | f[7],
                                      f[8] << 8 | f[9], f[10], f[11], f[12]);
        }

        private static string ReadString(Stream input)
        {
            return latin1.GetString(Read(input, (int)ReadU32(input)));
        }

        private static int ReadU16(Stream input)
        {
            byte[] bytes = Read(input, 2);
            return bytes[0] << 8 | bytes[1];
        }

        private static uint ReadU32(Stream input)
        {
            byte[] bytes = Read(input, 4);
            return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }

        private static byte[] Read(Stream input, int length)
        {
            byte[] bytes = new byte[length];
            for (int done = 0; done < length; )
            {
                int read = input.Read(bytes, done, length - done);
                if (read <= 0)
                {
                    throw new IOException("The server closed the connection");
                }
                done += read;
            }
            return bytes;
        }

        private static void PutU16(byte[] message, int offset, int value)
        {
            message[offset] = (byte)(value >> 8);
            message[offset + 1] = (byte)value;
        }

        private static void PutU32(byte[] message, int offset, uint value)
        {
            PutU16(message, offset, (int)(value >> 16));
            PutU16(message, offset + 2, (int)value);
        }
    }
}
