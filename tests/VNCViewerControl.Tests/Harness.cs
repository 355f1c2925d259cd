using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using EldaLio.VNCViewerControl;
using Xunit;

namespace EldaLio.VNCViewerControl.Tests
{
    /// <summary>
    /// A form that hosts the control on the test thread, whose messages <see cref="Wait"/> pumps.
    /// </summary>
    internal sealed class ViewerForm : IDisposable
    {
        public readonly Form Form = new Form();
        public readonly VNCViewerControl Control = new VNCViewerControl();
        public readonly List<string> Statuses = new List<string>();

        public ViewerForm(int width = 1000, int height = 700)
        {
            // A Windows Forms program has this context on its UI thread; the viewer paces itself
            // by it.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Form.StartPosition = FormStartPosition.Manual;
            Form.Location = Point.Empty;
            Form.ClientSize = new Size(width, height);
            Control.Dock = DockStyle.Fill;
            Form.Controls.Add(Control);
            Control.ViewerEvents.OnStatusCallback += (viewer, status, reason) =>
            {
                lock (Statuses)
                {
                    Statuses.Add(status + ": " + reason);
                }
            };
            Form.Show();
            Wait(() => Control.IsHandleCreated);
        }

        /// <summary>
        /// A form whose control has connected to the server and shows its desktop.
        /// </summary>
        public static ViewerForm Connected(string server, int width = 1000, int height = 700)
        {
            ViewerForm viewer = new ViewerForm(width, height);
            viewer.Control.Connect(server);
            Assert.True(viewer.Wait(() => viewer.Picture != null));
            return viewer;
        }

        /// <summary>
        /// The picture box that shows the desktop, or null.
        /// </summary>
        public PictureBox Picture
        {
            get { return Control.Controls.OfType<PictureBox>().FirstOrDefault(); }
        }

        /// <summary>
        /// A pixel of the picture's image as it is painted, over white.
        /// </summary>
        public Color Pixel(int x, int y)
        {
            using (Bitmap shown = new Bitmap(1, 1))
            using (Graphics graphics = Graphics.FromImage(shown))
            {
                graphics.Clear(Color.White);
                graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                graphics.DrawImage(Picture.Image, new Rectangle(0, 0, 1, 1), new Rectangle(x, y, 1, 1), GraphicsUnit.Pixel);
                return shown.GetPixel(0, 0);
            }
        }

        public bool HasStatus(string text)
        {
            lock (Statuses)
            {
                return Statuses.Any(status => status.Contains(text));
            }
        }

        /// <summary>
        /// Handles messages until the condition holds; false when it did not within the time.
        /// </summary>
        public bool Wait(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                {
                    return false;
                }
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public void Pump(int milliseconds)
        {
            Wait(() => false, milliseconds);
        }

        /// <summary>
        /// Runs xdotool on the test display while handling this form's messages.
        /// </summary>
        public void XDoTool(string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false });
            Wait(() => process.HasExited);
            Pump(200);
        }

        /// <summary>
        /// Where a point of the picture is on the X screen.
        /// </summary>
        public string ScreenOf(Point point)
        {
            Point screen = Picture.PointToScreen(point);
            return screen.X + " " + screen.Y;
        }

        /// <summary>
        /// Calls one of the picture box's protected event methods, as Windows Forms does.
        /// </summary>
        public void Raise(string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null,
                                      new[] { e.GetType() }, null).Invoke(Picture, new object[] { e });
        }

        public void Dispose()
        {
            Form.Dispose();
            Pump(100);
        }
    }

    /// <summary>
    /// The Xvnc server that tests/run starts.
    /// </summary>
    internal static class Xvnc
    {
        public static readonly string Display = Environment.GetEnvironmentVariable("TEST_XVNC_DISPLAY");

        /// <summary>
        /// Runs an X client such as xsetroot against the server's display.
        /// </summary>
        public static void Run(string program, string arguments)
        {
            Process.Start(new ProcessStartInfo(program, "-display " + Display + " " + arguments)
                          { UseShellExecute = false }).WaitForExit();
        }

        public static bool Near(Color actual, Color expected, int tolerance = 16)
        {
            return Math.Abs(actual.R - expected.R) <= tolerance && Math.Abs(actual.G - expected.G) <= tolerance &&
                   Math.Abs(actual.B - expected.B) <= tolerance;
        }
    }

    /// <summary>
    /// A small RFB server on loopback that records the client's messages and sends what a test
    /// gives it. Pixels go out in the control's default format, 5-5-5 in 16 bits.
    /// </summary>
    internal sealed class Peer : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<byte[]> messages = new List<byte[]>();
        private Stream stream;

        public Peer(int width = 40, int height = 30, string refusal = null)
        {
            listener.Start();
            Thread thread = new Thread(() => Serve(width, height, refusal));
            thread.IsBackground = true;
            thread.Start();
        }

        public string Name
        {
            get { return "localhost::" + ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// The client's messages of one type, without their type byte.
        /// </summary>
        public List<byte[]> Messages(int type)
        {
            lock (messages)
            {
                return messages.Where(m => m[0] == type).Select(m => m.Skip(1).ToArray()).ToList();
            }
        }

        /// <summary>
        /// The key events as "d" or "u" and the keysym in hex, e.g. "d61".
        /// </summary>
        public List<string> Keys()
        {
            return Messages(4).Select(m => (m[0] != 0 ? "d" : "u") + U32(m, 3).ToString("X")).ToList();
        }

        /// <summary>
        /// The pointer events as "mask x,y".
        /// </summary>
        public List<string> Pointers()
        {
            return Messages(5).Select(m => m[0] + " " + U16(m, 1) + "," + U16(m, 3)).ToList();
        }

        public static int U16(byte[] data, int offset)
        {
            return data[offset] << 8 | data[offset + 1];
        }

        public static uint U32(byte[] data, int offset)
        {
            return (uint)(U16(data, offset) << 16 | U16(data, offset + 2));
        }

        /// <summary>
        /// A pixel in the client's 5-5-5 format, low byte first.
        /// </summary>
        public static byte[] Pixel(Color color)
        {
            int value = (color.R >> 3) << 10 | (color.G >> 3) << 5 | color.B >> 3;
            return Bytes(value, value >> 8);
        }

        public static byte[] Bytes(params int[] values)
        {
            return values.Select(value => (byte)value).ToArray();
        }

        private static byte[] Header(Rectangle r, int encoding)
        {
            return Bytes(r.X >> 8, r.X, r.Y >> 8, r.Y, r.Width >> 8, r.Width, r.Height >> 8, r.Height,
                         encoding >> 24, encoding >> 16, encoding >> 8, encoding);
        }

        public static byte[] Raw(Rectangle r, Color color)
        {
            return Header(r, 0).Concat(Enumerable.Repeat(Pixel(color), r.Width * r.Height).SelectMany(p => p)).ToArray();
        }

        public static byte[] Copy(Rectangle r, Point source)
        {
            return Header(r, 1).Concat(Bytes(source.X >> 8, source.X, source.Y >> 8, source.Y)).ToArray();
        }

        /// <summary>
        /// An RRE rectangle with one subrectangle, given relative to it.
        /// </summary>
        public static byte[] Fill(Rectangle r, Color background, Rectangle sub, Color color)
        {
            return Header(r, 2).Concat(Bytes(0, 0, 0, 1)).Concat(Pixel(background)).Concat(Pixel(color))
                   .Concat(Header(sub, 0).Take(8)).ToArray();
        }

        public static byte[] Pseudo(int encoding, int width = 0, int height = 0)
        {
            return Header(new Rectangle(0, 0, width, height), encoding);
        }

        /// <summary>
        /// Sends a FramebufferUpdate of the given rectangles.
        /// </summary>
        public void Update(params byte[][] rectangles)
        {
            Send(Bytes(0, 0, 0, rectangles.Length).Concat(rectangles.SelectMany(r => r)).ToArray());
        }

        public void Send(byte[] message)
        {
            SpinWait.SpinUntil(() => stream != null, 10000);
            lock (listener)
            {
                stream.Write(message, 0, message.Length);
            }
        }

        private void Serve(int width, int height, string refusal)
        {
            try
            {
                TcpClient client = listener.AcceptTcpClient();
                Stream network = client.GetStream();
                network.Write(Encoding.ASCII.GetBytes("RFB 003.008\n"), 0, 12);
                Read(network, 12);
                if (refusal != null)
                {
                    byte[] reason = Encoding.ASCII.GetBytes(refusal);
                    network.Write(Bytes(0, 0, 0, 0, reason.Length).Concat(reason).ToArray(), 0, 5 + reason.Length);
                    client.Close();
                    return;
                }
                network.Write(Bytes(1, 1), 0, 2);
                Read(network, 1);
                network.Write(Bytes(0, 0, 0, 0), 0, 4);
                Read(network, 1);
                byte[] serverInit = Bytes(width >> 8, width, height >> 8, height,
                                          32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0, 0, 0, 0, 4)
                                    .Concat(Encoding.ASCII.GetBytes("peer")).ToArray();
                network.Write(serverInit, 0, serverInit.Length);
                stream = network;
                while (true)
                {
                    byte[] type = Read(network, 1);
                    int[] lengths = { 19, 0, 3, 9, 7, 5, 7 };
                    byte[] body = type[0] == 255 ? Read(network, 11) : Read(network, lengths[type[0]]);
                    if (type[0] == 2)
                    {
                        body = body.Concat(Read(network, 4 * U16(body, 1))).ToArray();
                    }
                    if (type[0] == 6)
                    {
                        body = body.Concat(Read(network, (int)U32(body, 3))).ToArray();
                    }
                    lock (messages)
                    {
                        messages.Add(type.Concat(body).ToArray());
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static byte[] Read(Stream input, int length)
        {
            byte[] data = new byte[length];
            for (int done = 0; done < length; )
            {
                int read = input.Read(data, done, length - done);
                if (read <= 0)
                {
                    throw new IOException("closed");
                }
                done += read;
            }
            return data;
        }

        public void Dispose()
        {
            listener.Stop();
            if (stream != null)
            {
                stream.Dispose();
            }
        }
    }
}
