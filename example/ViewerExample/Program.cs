using System;
using System.Drawing;
using System.Windows.Forms;

using EldaLio.VNCViewerControl;

namespace ViewerExample
{
    /// <summary>
    /// Shows the desktop of the server named on the command line ("host", "host:display" or
    /// "host::port") in a window, and writes each status report to the console.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Form form = new Form();
            form.Text = "VNC Viewer Example";
            form.ClientSize = new Size(1024, 768);
            VNCViewerControl viewer = new VNCViewerControl();
            viewer.Dock = DockStyle.Fill;
            form.Controls.Add(viewer);

            viewer.ViewerEvents.OnStatusCallback += (sender, status, reason) => Console.WriteLine("{0}: {1}", status, reason);

            // The local clipboard is polled, and changed text is sent to the server.
            Timer clipboardTimer = new Timer();
            clipboardTimer.Interval = 500;
            clipboardTimer.Tick += (sender, e) => viewer.CheckLocalClipboard();

            form.Shown += (sender, e) =>
            {
                viewer.Connect(args.Length > 0 ? args[0] : "");
                clipboardTimer.Start();
            };
            Application.Run(form);
        }
    }
}
