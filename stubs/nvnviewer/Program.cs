// STAND-IN, not product code: the remote-desktop viewer that VNC starts beside the library. It
// shows nothing; it appends its arguments ("ip::port") to nvnviewer.args in its own folder (VNC
// starts it as "<folder>\nvnviewer.exe": under Mono the base directory then stops at the last '/').
using System;
using System.IO;

namespace NSEC.Stub.Viewer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location.Replace('\\', '/'));
            File.AppendAllText(Path.Combine(folder, "nvnviewer.args"), string.Join(" ", args) + Environment.NewLine);
        }
    }
}
