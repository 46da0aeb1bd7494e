/*
 * Joins two pseudo-terminals with socat so that a test can play the board against BGCCore over a
 * real serial port. The constructor waits for both links, Frame builds protocol frames, and Read
 * blocks until a given byte count arrives. Dispose closes the board side, stops socat and removes
 * the temporary folder holding the links.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

/// <summary>
/// A socat pty pair: the library opens CorePort, and the test plays the board on Board, the
/// other end, with hand-made frames.
/// </summary>
sealed class PtyPair : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("bgc").FullName;
    readonly Process _socat;

    public PtyPair()
    {
        var board = Path.Combine(_dir, "board");
        // With raw and echo=0, bytes pass through unchanged and written bytes do not come back.
        // The link options place symlinks to the two ptys inside the temporary folder.
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={CorePort} pty,raw,echo=0,link={board}");
        // socat creates the links after it starts, so opening them at once could fail.
        Until(() => File.Exists(CorePort) && File.Exists(board));
        Board = new SerialPort(board, 115200) {ReadTimeout = 5000};
        Board.Open();
    }

    public string CorePort => Path.Combine(_dir, "core");
    public SerialPort Board { get; }

    /// <summary>
    /// The frame is 0x3E, the command, the body length, then command plus length mod 256, then the
    /// body and its byte sum mod 256. For example, Frame(82, 2) is 3E 52 01 53 02 02.
    /// </summary>
    public static byte[] Frame(byte cmd, params byte[] body) =>
        new byte[] {0x3E, cmd, (byte)body.Length, (byte)(cmd + body.Length)}
            .Concat(body).Append((byte)body.Sum(b => b)).ToArray();

    public void Send(params byte[] bytes) => Board.Write(bytes, 0, bytes.Length);

    public byte[] Read(int count)
    {
        var buffer = new byte[count];
        // A serial Read can return fewer bytes than asked for, so this loops. The 5000 ms
        // ReadTimeout turns a missing byte into a TimeoutException.
        for (var read = 0; read < count;)
            read += Board.Read(buffer, read, count - read);
        return buffer;
    }

    public static void Until(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > 5000)
                throw new TimeoutException("condition not met in 5 s");
            Thread.Sleep(10);
        }
    }

    public void Dispose()
    {
        Board.Close();
        // socat is stopped before the folder is deleted, which also removes the links.
        _socat.Kill();
        _socat.WaitForExit();
        Directory.Delete(_dir, true);
    }
}
