// Stand-in for two members of System.IO.Ports.SerialPort in which Mono differs from .NET Framework:
// - the ReceivedBytesThreshold setter throws NotImplementedException there; here the threshold is a plain
//   value (nothing here reads the DataReceived event that it tunes);
// - ReadExisting with nothing received waits for ReadTimeout and throws TimeoutException there, where
//   .NET Framework returns at once with ""; here it returns "" too.
// This class, in the global namespace, is found before the using directive's SerialPort, so the
// library's own code uses it.
public class SerialPort : System.IO.Ports.SerialPort
{
    public new int ReceivedBytesThreshold { get; set; } = 1;

    public new string ReadExisting()
    {
        return BytesToRead == 0 ? "" : base.ReadExisting();
    }
}
