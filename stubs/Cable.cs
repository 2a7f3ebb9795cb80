// Stand-in for the serial cable between the PC and the robot: socat links two pseudo-terminals,
// and what one end writes, the other reads.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Stubs
{
    public sealed class Cable : IDisposable
    {
        public readonly string PcEnd;
        public readonly string RobotEnd;
        private readonly string folder;
        private readonly Process socat;

        // Makes the two ends as links in folder and waits until both are there. Dispose removes
        // the folder.
        public Cable(string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
            PcEnd = Path.Combine(folder, "pc");
            RobotEnd = Path.Combine(folder, "robot");
            File.Delete(PcEnd);
            File.Delete(RobotEnd);
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + PcEnd + " pty,raw,echo=0,link=" + RobotEnd);
            for (int i = 0; i < 100 && !(File.Exists(PcEnd) && File.Exists(RobotEnd)); i++) Thread.Sleep(50);
        }

        public void Dispose()
        {
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
