using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

public class YmodemTests
{
    private readonly List<int> _progress = new List<int>();
    private readonly List<bool> _results = new List<bool>();

    private Ymodem.Ymodem Uploader(PtyBoard board, string fileName)
    {
        // FileName is the name the board saves under; each test sets Path or Memory itself.
        Ymodem.Ymodem ymodem = new Ymodem.Ymodem { PortName = board.Host, DeviceBaudRate = 115200, BaudRate = 230400, FileName = fileName };
        ymodem.NowDownloadProgressEvent += (sender, e) => _progress.Add((int)sender);
        ymodem.DownloadResultEvent += (sender, e) => _results.Add((bool)sender);
        return ymodem;
    }

    private static byte[] Bytes(int length)
    {
        byte[] bytes = new byte[length];
        // Seeding with the length gives the same bytes for a size on every run.
        new Random(length).NextBytes(bytes);
        return bytes;
    }

    [Fact]
    public void BinFirmwareIsUnlockedAndUploadedFromTheBootloaderOn()
    {
        using (PtyBoard board = new PtyBoard()) {
            // That is 11365 bytes; the board is expected to save 3172 of them, the file from
            // offset 8192 on without its final byte.
            byte[] file = Bytes(8192 + 3 * 1024 + 100 + 1);
            Ymodem.Ymodem ymodem = Uploader(board, "fw.bin");
            ymodem.Path = Path.Combine(board.Folder, "source.bin");
            File.WriteAllBytes(ymodem.Path, file);

            Assert.True(ymodem.EnterUploadMenu());
            ymodem.YmodemUploadFile();

            Assert.Equal(file.Skip(8192).Take(3 * 1024 + 100), File.ReadAllBytes(Path.Combine(board.Folder, "fw.bin")));
            // The progress events must end at 100 percent.
            Assert.Equal(100, _progress.Last());
            Assert.Equal(new[] { true }, _results);
        }
    }

    [Fact]
    public void UpdtFileSendsItsHeaderThenItsBody()
    {
        using (PtyBoard board = new PtyBoard()) {
            // The first 64 bytes answer the board's "Head" request; the other 2048 arrive as the
            // YMODEM body.
            byte[] file = Bytes(64 + 2 * 1024);
            Ymodem.Ymodem ymodem = Uploader(board, "app.updt");
            ymodem.Path = Path.Combine(board.Folder, "source.updt");
            File.WriteAllBytes(ymodem.Path, file);

            Assert.True(ymodem.EnterUploadMenu());
            ymodem.YmodemUploadFile();

            Assert.Equal(file.Skip(64), File.ReadAllBytes(Path.Combine(board.Folder, "app.updt")));
            Assert.Equal(new[] { true }, _results);
        }
    }

    [Fact]
    public void UpdateFromMemorySendsItsHeaderThenItsBody()
    {
        using (PtyBoard board = new PtyBoard()) {
            byte[] update = Bytes(64 + 1500);
            Ymodem.Ymodem ymodem = Uploader(board, "mem.updt");
            ymodem.Memory = new MemoryStream(update);
            // With streamdata set and EnterUploadMenu(true), the update comes from memory; its
            // 1500-byte body spans two 1024-byte blocks, and the board's cut to the size from
            // block 0 leaves exactly 1500.
            ymodem.streamdata = true;

            Assert.True(ymodem.EnterUploadMenu(true));
            ymodem.YmodemUploadFile();

            Assert.Equal(update.Skip(64), File.ReadAllBytes(Path.Combine(board.Folder, "mem.updt")));
            Assert.Equal(new[] { true }, _results);
        }
    }

    [Fact]
    public void UpdateMenuFailsWhenNoBoardAnswers()
    {
        // The pty pair exists but nothing answers on its other end, so the update menu cannot
        // open.
        using (PtyBoard board = new PtyBoard(false)) {
            Ymodem.Ymodem ymodem = Uploader(board, "mem.updt");
            ymodem.Memory = new MemoryStream(Bytes(64 + 1500));

            Assert.False(ymodem.EnterUploadMenu(true));
        }
    }

    [Fact]
    public void UploadFtpSendsMemoryAsItStands()
    {
        using (PtyBoard board = new PtyBoard()) {
            byte[] image = Bytes(2 * 1024 + 10);
            Ymodem.Ymodem ymodem = Uploader(board, "ftp.bin");
            // No header is split off here: YmodemUploadFtp is expected to deliver the memory's
            // bytes unchanged.
            ymodem.Memory = new MemoryStream(image);

            Assert.True(ymodem.EnterUploadMenu());
            ymodem.YmodemUploadFtp();

            Assert.Equal(image, File.ReadAllBytes(Path.Combine(board.Folder, "ftp.bin")));
            Assert.Equal(new[] { true }, _results);
        }
    }

    [Fact]
    public void UploadFtpThrowsWhenTheBoardFallsSilentMidway()
    {
        using (PtyBoard board = new PtyBoard()) {
            Ymodem.Ymodem ymodem = Uploader(board, "ftp.bin");
            ymodem.Memory = new MemoryStream(Bytes(2 * 1024 + 10));
            // The first progress event stops the board, so the rest of the upload meets silence.
            ymodem.NowDownloadProgressEvent += (sender, e) => board.StopBoard();

            Assert.True(ymodem.EnterUploadMenu());
            // Wait bounds the test and wraps what the upload throws in an AggregateException,
            // hence the InnerException; no result event is expected after the throw.
            Exception thrown = Record.Exception(() => Task.Run(() => ymodem.YmodemUploadFtp()).Wait(30000));

            Assert.Equal("Eductor does not answering", thrown?.InnerException.Message);
            Assert.Empty(_results);
        }
    }

    [Fact]
    public void UploadFailsWhenTheBoardFallsSilentMidway()
    {
        using (PtyBoard board = new PtyBoard()) {
            Ymodem.Ymodem ymodem = Uploader(board, "fw.bin");
            ymodem.Path = Path.Combine(board.Folder, "source.bin");
            File.WriteAllBytes(ymodem.Path, Bytes(8192 + 2 * 1024 + 1));
            ymodem.NowDownloadProgressEvent += (sender, e) => board.StopBoard();

            Assert.True(ymodem.EnterUploadMenu());

            // Here the upload is expected to return within the bound and report false rather than
            // throw.
            Assert.True(Task.Run(() => ymodem.YmodemUploadFile()).Wait(30000));
            Assert.Equal(new[] { false }, _results);
        }
    }

    [Fact]
    public void UploadFailsWhenNoBoardAsksForBlocks()
    {
        using (PtyBoard board = new PtyBoard(false)) {
            Ymodem.Ymodem ymodem = Uploader(board, "fw.bin");
            ymodem.Path = Path.Combine(board.Folder, "source.bin");
            File.WriteAllBytes(ymodem.Path, Bytes(8192 + 1024 + 1));

            // Without EnterUploadMenu and with no board, the upload must report false and raise no
            // progress.
            ymodem.YmodemUploadFile();

            Assert.Equal(new[] { false }, _results);
            Assert.Empty(_progress);
        }
    }
}
