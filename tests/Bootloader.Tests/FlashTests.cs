/*
 * Tests Flash.flashHEX end to end over a socat cable, with the test playing the bootloader on the
 * far end. WriteHex builds the Intel HEX input, and Bootloader reads 258-byte packets on a
 * background task while Run calls flashHEX on the test thread. Run's timer answers and records the
 * message boxes that flashHEX shows. The tests then compare the packets received, the box texts
 * and the progress bar. Each xUnit test gets a new instance, so every test has its own folder,
 * cable and pair of open ports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bootloader;
using Stubs;
using Xunit;

// Message boxes and the cable are shared, so these tests stay in one class and never run in parallel.
public class FlashTests : IDisposable
{
    /// <summary>
    /// A random temp folder per instance, so the socat links of one test never clash with
    /// another's.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly Cable cable;
    private readonly SerialPort pc;
    private readonly SerialPort device;

    public FlashTests()
    {
        cable = new Cable(folder);
        // pc is the side flashHEX uses and device is the bootloader's side; the 5 s timeouts bound
        // a test whose other side goes silent.
        pc = new SerialPort(cable.PcEnd, 57600) { ReadTimeout = 5000 };
        device = new SerialPort(cable.RobotEnd, 57600) { ReadTimeout = 5000 };
        pc.Open();
        device.Open();
    }

    public void Dispose()
    {
        // The ports are closed before cable.Dispose kills socat and deletes the folder holding
        // their links.
        pc.Close();
        device.Close();
        cable.Dispose();
    }

    // Writes data as an Intel HEX file of records of recordLength bytes and an EOF record.
    private string WriteHex(byte[] data, int recordLength)
    {
        var lines = new List<string>();
        for (int address = 0; address < data.Length; address += recordLength)
        {
            // A data record is length, address high, address low and type 0, followed by at most
            // recordLength data bytes; the last record of 300 bytes at 16 per record holds 12.
            byte[] record = new[] { (byte)Math.Min(recordLength, data.Length - address), (byte)(address >> 8), (byte)address, (byte)0 }
                .Concat(data.Skip(address).Take(recordLength)).ToArray();
            // The checksum is the two's complement of the byte sum: for data {9} at address 0 the
            // bytes 01 00 00 00 09 sum to 10, so the line is :0100000009F6.
            lines.Add(":" + BitConverter.ToString(record).Replace("-", "") + ((byte)-record.Sum(b => b)).ToString("X2"));
        }
        lines.Add(":00000001FF");
        string file = Path.Combine(folder, "image.hex");
        File.WriteAllLines(file, lines);
        return file;
    }

    // Plays the bootloader for count packets of STX, command and page: answers 'p' with 'f' and
    // 'c' with verifyAnswer. Returns each packet's command and page.
    private Task<List<byte[]>> Bootloader(int count, char verifyAnswer)
    {
        return Task.Run(() =>
        {
            var packets = new List<byte[]>();
            while (packets.Count < count)
            {
                var packet = new byte[258];
                // Read may return fewer bytes than asked, so it loops until STX, the command and
                // the 256 page bytes are all in.
                for (int n = 0; n < packet.Length; ) n += device.Read(packet, n, packet.Length - n);
                Assert.Equal(2, packet[0]);
                packets.Add(packet.Skip(1).ToArray());
                // Each answer is written only after its whole packet is read, so flashHEX's next
                // packet follows its wait for the answer.
                device.Write(packet[1] == 'p' ? "f" : verifyAnswer.ToString());
            }
            return packets;
        });
    }

    // Runs flashHEX, answering the question with question and every other box with OK, and
    // returns the texts of the boxes shown.
    private List<string> Run(string file, ProgressBar bar, DialogResult question = DialogResult.Yes)
    {
        var texts = new List<string>();
        // A Forms timer ticks on the thread that runs flashHEX, during the modal loop of whichever
        // box is open.
        var timer = new Timer { Interval = 50 };
        timer.Tick += (sender, e) =>
        {
            // The list is copied because setting DialogResult can close a form while the loop
            // walks the open forms.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                FieldInfo field = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                // Forms without a non-public msgbox_text field are skipped, and so is a box
                // already answered but not yet closed, so no box is counted twice.
                if (field == null || form.DialogResult != DialogResult.None) continue;
                string text = (string)field.GetValue(form);
                texts.Add(text);
                form.DialogResult = text.StartsWith("Wirklich flashen?") ? question : DialogResult.OK;
            }
        };
        timer.Start();
        new Flash().flashHEX(file, pc, bar);
        timer.Stop();
        return texts;
    }

    private static byte Sum(IEnumerable<byte[]> pages)
    {
        // Byte 0 of each packet is its command, so only the page bytes are summed, wrapping modulo
        // 256.
        return (byte)pages.Sum(page => page.Skip(1).Sum(b => b));
    }

    [Fact]
    public async Task FlashesPagesInFileOrderThenChecksum()
    {
        // 300 bytes in 16-byte records make 19 records plus EOF, 20 lines, and fill one full page
        // plus 44 bytes of a second.
        byte[] data = Enumerable.Range(0, 300).Select(i => (byte)(i * 7 + 3)).ToArray();
        string file = WriteHex(data, 16);
        var bar = new ProgressBar { Maximum = File.ReadAllLines(file).Length };
        // Started before Run, because Run blocks until flashHEX returns.
        var bootloader = Bootloader(3, 'f');

        List<string> texts = Run(file, bar);

        List<byte[]> packets = await bootloader;
        Assert.Equal(new[] { "Wirklich flashen?\n" + file, "Erfolgreich geflasht!" }, texts);
        Assert.Equal("ppc", new string(packets.Select(p => (char)p[0]).ToArray()));
        Assert.Equal(data.Take(256), packets[0].Skip(1));
        // The second page holds bytes 256 to 299, padded with 212 bytes of 0xFF.
        Assert.Equal(data.Skip(256).Concat(Enumerable.Repeat((byte)0xFF, 212)), packets[1].Skip(1));
        Assert.Equal(Sum(packets.Take(2)), packets[2][1]);
        Assert.Equal(bar.Maximum, bar.Value);
    }

    [Fact]
    public async Task ShortImageOfOddRecordIsPaddedWithErasedFlash()
    {
        byte[] data = { 1, 2, 3, 4, 5 };
        var bootloader = Bootloader(2, 'f');

        // One 5-byte record and the EOF line make two lines, hence Maximum 2.
        List<string> texts = Run(WriteHex(data, 5), new ProgressBar { Maximum = 2 });

        Assert.Equal("Erfolgreich geflasht!", texts.Last());
        Assert.Equal(data.Concat(Enumerable.Repeat((byte)0xFF, 251)), (await bootloader)[0].Skip(1));
    }

    [Fact]
    public async Task ShowsVerifyErrorOnN()
    {
        var bootloader = Bootloader(2, 'n');

        List<string> texts = Run(WriteHex(new byte[] { 9 }, 16), new ProgressBar { Maximum = 2 });

        Assert.Equal(2, (await bootloader).Count);
        Assert.Equal("Verify Error! Bitte nochmal flashen.", texts.Last());
    }

    [Fact]
    public void NoAtTheQuestionSendsNothing()
    {
        List<string> texts = Run(WriteHex(new byte[] { 9 }, 16), new ProgressBar(), DialogResult.No);

        // Gives any stray bytes time to cross the cable before BytesToRead is checked.
        System.Threading.Thread.Sleep(200);
        Assert.Single(texts);
        Assert.Equal(0, device.BytesToRead);
    }

    [Fact]
    public void ShowsTimeoutWhenTheBootloaderIsSilent()
    {
        // No Bootloader task reads or answers here, so flashHEX's wait for 'f' ends after 300 ms.
        pc.ReadTimeout = 300;

        List<string> texts = Run(WriteHex(new byte[] { 9 }, 16), new ProgressBar { Maximum = 2 });

        Assert.Equal("...TimeOut Error! Please retry", texts.Last());
    }

    [Fact]
    public void ConvertsNumbersInAnyRadix()
    {
        Assert.Equal(31, Flash.ArbitraryToDecimalSystem("1F".ToCharArray(), 16));
        Assert.Equal(-10, Flash.ArbitraryToDecimalSystem("-1010".ToCharArray(), 2));
        // '.' is no digit in base 16, and the exception names the number parameter.
        Assert.Equal("number", Assert.Throws<ArgumentException>(() => Flash.ArbitraryToDecimalSystem("1.".ToCharArray(), 16)).ParamName);
        Assert.Throws<ArgumentException>(() => Flash.ArbitraryToDecimalSystem("1".ToCharArray(), 37));
    }
}
