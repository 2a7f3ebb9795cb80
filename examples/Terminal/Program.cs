// The short example of the Serial library: sends each line of standard input as a bot packet and
// prints each packet that arrives. Arguments: PORT CMD ADR, for example /tmp/robot/pc c 0.
using Serial;

var com = new SerialCom();
if (com.InitPort(args[0]) == 1)
{
    Console.Error.WriteLine("Cannot open port " + args[0]);
    return 1;
}
SerialCom.BotEvent += (sender, ev) =>
{
    Console.WriteLine($"adr {com.GetMessageAdr() - 0x61} cmd {com.GetMessageCmd()} message \"{com.GetLastMessage().Replace("\0", "")}\""
        + $" error {com.IsMessageError()} overrun {com.IsMessageOverrun()}");
    com.InvalidateMessage();
};
string line;
while ((line = Console.ReadLine()) != null)
{
    com.SerialWrite(com.CreateMessage(args[1][0], (char)int.Parse(args[2]), line));
}
Thread.Sleep(2000);
com.ClosePort();
return 0;
