// STAND-IN, not product code: the remote-desktop viewer that VNC starts beside the library. It
// shows nothing; it appends its arguments ("ip::port") to nvnviewer.args in its own folder.
using System;
using System.IO;

namespace NSEC.Stub.Viewer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nvnviewer.args"), string.Join(" ", args) + Environment.NewLine);
        }
    }
}
