/*
 * Tests SerialCom over a socat cable, with a plain SerialPort playing the robot at the other end.
 * The constructor opens SerialCom on the PC end, clears receive state left by earlier tests and
 * counts BotEvent raises in events. Receive and WaitFor make a test wait until that count grows or
 * the condition holds, instead of sleeping a fixed time. Dispose unsubscribes from the static
 * event, so handlers of earlier instances do not pile up.
 */
using System.IO.Ports;
using Serial;
using Stubs;
using Xunit;

// SerialCom's receive state is static, so these tests stay in one class and never run in parallel.
public class SerialComTests : IDisposable
{
    private readonly Cable cable = new Cable(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
    private readonly SerialCom com = new SerialCom();
    private readonly SerialPort robot;
    /// <summary>
    /// InitPort's result, kept for OpensAt57600AndCloses: 0 once opened, 1 when the port cannot be
    /// opened.
    /// </summary>
    private readonly int opened;
    /// <summary>
    /// Raised counts are incremented with Interlocked and polled by WaitFor on the test thread.
    /// </summary>
    private int events;
    private string firstPacket;

    public SerialComTests()
    {
        opened = com.InitPort(cable.PcEnd);
        com.InvalidateMessage();
        SerialCom.BotEvent += CountEvent;
        robot = new SerialPort(cable.RobotEnd, 57600) { ReadTimeout = 5000 };
        robot.Open();
    }

    public void Dispose()
    {
        SerialCom.BotEvent -= CountEvent;
        com.ClosePort();
        robot.Close();
        cable.Dispose();
    }

    private void CountEvent(object sender, EventArgs ev)
    {
        // ??= keeps the address and command of the first packet only, so later packets cannot
        // overwrite it.
        firstPacket ??= $"{com.GetMessageAdr()}{com.GetMessageCmd()}";
        Interlocked.Increment(ref events);
    }

    private static void WaitFor(Func<bool> condition)
    {
        // Polls every 10 ms and fails the test after 5 s.
        var end = DateTime.Now.AddSeconds(5);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(10);
        }
    }

    // The robot sends packet; waits until BotEvent has been raised once more for it.
    private void Receive(string packet)
    {
        // The count is taken before writing, so only a raise after this packet is sent ends the
        // wait.
        int before = events;
        robot.Write(packet);
        WaitFor(() => events > before);
    }

    [Fact]
    public void OpensAt57600AndCloses()
    {
        Assert.Equal(0, opened);
        Assert.True(com.isOpen);
        Assert.Equal(57600, com.getSerialPort().BaudRate);
        Assert.Equal(8, com.getSerialPort().DataBits);
        com.ClosePort();
        Assert.False(com.isOpen);
        Assert.False(com.getSerialPort().IsOpen);
    }

    [Fact]
    public void MissingPortReturnsOneAndWritesNothing()
    {
        com.ClosePort();
        // After a failed InitPort, isOpen is false and both writes below send nothing, checked
        // after a 200 ms wait.
        Assert.Equal(1, com.InitPort(Path.Combine(Path.GetTempPath(), "missing-port")));
        Assert.False(com.isOpen);
        com.SerialWrite("x");
        com.SerialWriteLine("y");
        Thread.Sleep(200);
        Assert.Equal(0, robot.BytesToRead);
    }

    [Fact]
    public void WritesTextAndLines()
    {
        com.SerialWrite("abc");
        com.SerialWriteLine("def");
        // SerialWriteLine ends the line, so ReadLine on the robot returns both writes as one line.
        Assert.Equal("abcdef", robot.ReadLine());
    }

    [Fact]
    public void SendsBotPacket()
    {
        com.SerialWrite(com.CreateMessage('c', (char)2, "HELLO"));
        // CreateMessage ends the packet with '\r', which ReadTo strips.
        Assert.Equal("#ccOARIPAy=JX", robot.ReadTo("\r"));
    }

    [Fact]
    public void ReceivesBotPacket()
    {
        Receive("#ccOARIPAy=JX\r");
        Assert.True(com.IsMessageValid());
        Assert.False(com.IsMessageError());
        Assert.False(com.IsMessageOverrun());
        Assert.Equal('c', com.GetMessageAdr());
        Assert.Equal('c', com.GetMessageCmd());
        // The payload comes back padded with NUL characters, which the Terminal example strips
        // before printing.
        Assert.Equal("HELLO\0\0\0\0", com.GetLastMessage());
        com.InvalidateMessage();
        Assert.False(com.IsMessageValid());
        Assert.Equal("", com.GetLastMessage());
    }

    [Fact]
    public void PacksAndUnpacksValuesThroughTheCable()
    {
        // Added in the order byte, Int16, Int32; the offsets 1 and 3 below show that a byte takes
        // one character and an Int16 two.
        string payload = com.MessageAddInt32(-123456789, com.MessageAddInt16(-2, com.MessageAddByte(200, "")));
        com.SerialWrite(com.CreateMessage('v', (char)1, payload));
        // Loops the PC's packet back, with the '\r' that ReadTo dropped restored.
        Receive(robot.ReadTo("\r") + "\r");
        string message = com.GetLastMessage();
        Assert.Equal(200, com.MessageReadByte(message));
        Assert.Equal(-2, com.MessageReadInt16(message.Substring(1)));
        Assert.Equal(-123456789, com.MessageReadInt32(message.Substring(3)));
    }

    [Fact]
    public void FlagsChecksumErrorAndOverrunUntilInvalidated()
    {
        // The same packet as in ReceivesBotPacket with its last character changed, so the check
        // fails and no message is kept.
        Receive("#ccOARIPAy=JY\r");
        Assert.True(com.IsMessageError());
        Assert.False(com.IsMessageValid());
        Assert.Equal("", com.GetLastMessage());

        Receive("#ccOARIPAy=JX\r");
        // A second packet arriving while the first is still valid sets the overrun flag, and the
        // first one's fields are kept.
        Receive(com.CreateMessage('d', (char)5, "later"));
        Assert.True(com.IsMessageValid());
        Assert.True(com.IsMessageOverrun());
        Assert.Equal("HELLO\0\0\0\0", com.GetLastMessage());
        Assert.Equal('c', com.GetMessageAdr());
        Assert.Equal('c', com.GetMessageCmd());

        com.InvalidateMessage();
        Assert.False(com.IsMessageValid());
        Assert.False(com.IsMessageError());
        Assert.False(com.IsMessageOverrun());
    }

    [Fact]
    public void DroppedLongPacketDoesNotLeakIntoTheNext()
    {
        robot.Write("#bx" + new string('A', 348));
        // The drop discards what is buffered, so the dropped packet's tail with its end byte and
        // the good packet go again until one arrives.
        string packet = com.CreateMessage('e', (char)4, "short");
        WaitFor(() =>
        {
            robot.Write("AAAA\r" + packet);
            Thread.Sleep(300);
            return events > 0;
        });
        // The packet written as address 4 arrives as 'e', 0x61 + 4, with command 'e', so the first
        // event came from the good packet and not from the dropped one's tail.
        Assert.Equal("ee", firstPacket);
    }

    [Fact]
    public void ReceivesWithoutHandler()
    {
        // Without a handler, the receive state must still be updated; Dispose removing the handler
        // again is harmless.
        SerialCom.BotEvent -= CountEvent;
        robot.Write("#ccOARIPAy=JX\r");
        WaitFor(com.IsMessageValid);
        Assert.Equal("HELLO\0\0\0\0", com.GetLastMessage());
    }
}
