// The short example of the Bootloader library: flashes an Intel HEX file to the bootloader on a
// serial port. Arguments: PORT FILE. Runs with mono under X.
using System;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using Bootloader;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // A plain SerialPort: SerialCom's DataReceived handler would take the bootloader's answers
        // on .NET Framework.
        var port = new SerialPort(args[0], 57600) { ReadTimeout = 3000 };
        port.Open();
        var bar = new ProgressBar { Dock = DockStyle.Fill, Maximum = File.ReadAllLines(args[1]).Length };
        var form = new Form { Text = "FlashHex", Width = 400, Height = 80 };
        form.Controls.Add(bar);
        form.Shown += (sender, e) =>
        {
            new Flash().flashHEX(args[1], port, bar);
            form.Close();
        };
        Application.Run(form);
        port.Close();
    }
}
