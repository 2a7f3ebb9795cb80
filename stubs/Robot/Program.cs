// Stand-in for the robot at the far end of the serial cable. It answers each '#' bot packet by
// sending it back (a loopback), and plays the bootloader: each STX 'p' page is kept and answered
// with 'f'; STX 'c' is answered with 'f' when its byte 0 is the byte sum of the pages, else 'n',
// and the pages go to the file named by the first argument.
using System.IO.Ports;
using System.Text;
using Stubs;

string pagesFile = args.Length > 0 ? args[0] : "pages.bin";
using var cable = new Cable(Path.Combine(Path.GetTempPath(), "robot"));
using var port = new SerialPort(cable.RobotEnd, 57600);
port.Open();
Console.WriteLine("port: " + cable.PcEnd);

var pages = new MemoryStream();
byte sum = 0;
while (true)
{
    int b = port.ReadByte();
    if (b == '#')
    {
        var packet = new StringBuilder("#");
        while (b != '\r' && b != '\n') packet.Append((char)(b = port.ReadByte()));
        Console.WriteLine("packet: " + packet.ToString().TrimEnd());
        port.Write(packet.ToString());
    }
    else if (b == 2)
    {
        int command = port.ReadByte();
        var page = new byte[256];
        for (int n = 0; n < page.Length; ) n += port.Read(page, n, page.Length - n);
        if (command == 'p')
        {
            pages.Write(page);
            foreach (byte x in page) sum += x;
            port.Write("f");
        }
        else if (command == 'c')
        {
            string answer = page[0] == sum ? "f" : "n";
            Console.WriteLine($"flash: {pages.Length / page.Length} pages, sum {sum}, answer {answer}");
            File.WriteAllBytes(pagesFile, pages.ToArray());
            port.Write(answer);
            pages.SetLength(0);
            sum = 0;
        }
    }
}
