using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

/// <summary>
/// A socat pseudo-terminal pair: the library opens Host, and the stand-in board, when asked for, answers
/// on the other end and writes what it receives into Folder.
/// </summary>
sealed class PtyBoard : IDisposable
{
    private readonly Process _socat;
    private readonly Device _device;
    private readonly Thread _thread;
    private readonly string _boardEnd;

    public string Host { get; private set; }
    public string Folder { get; private set; }

    public PtyBoard(bool withBoard = true, string host = null)
    {
        Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(Folder);
        Host = host ?? Path.Combine(Folder, "host");
        _boardEnd = Path.Combine(Folder, "board");
        _socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + Host + " pty,raw,echo=0,link=" + _boardEnd) { UseShellExecute = false });
        for (int wait = 0; !(File.Exists(Host) && File.Exists(_boardEnd)); wait++) {
            if (wait == 50)
                throw new TimeoutException("socat made no pty pair");
            Thread.Sleep(100);
        }
        if (withBoard) {
            _device = new Device(_boardEnd, Folder);
            _thread = new Thread(_device.Run);
            _thread.Start();
            Thread.Sleep(300);
        }
    }

    /// <summary>Stops the board, which closes its end; the host's end stays open and hears nothing more.</summary>
    public void StopBoard()
    {
        _device.Stop();
        _thread.Join();
    }

    public void Dispose()
    {
        if (_device != null)
            StopBoard();
        _socat.Kill();
        _socat.WaitForExit();
        File.Delete(Host);
        Directory.Delete(Folder, true);
    }
}
