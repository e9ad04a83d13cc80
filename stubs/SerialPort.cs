// Stand-in for one member of System.IO.Ports.SerialPort that Mono leaves unimplemented: the
// ReceivedBytesThreshold setter throws NotImplementedException there. This class, in the global namespace,
// is found before the using directive's SerialPort, so the library's own code uses it; it keeps the
// threshold as a plain value (nothing here reads the DataReceived event that it tunes).
public class SerialPort : System.IO.Ports.SerialPort
{
    public new int ReceivedBytesThreshold { get; set; } = 1;
}
