using System.Collections.Concurrent;
using System.IO;
using System.Text;
using GarleraProg;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Controller's event handle is static, so all tests share one Controller, as a program would.
/// </summary>
public class ControllerTests
{
    /// <summary>
    /// Parallelization is disabled because all tests share this instance and its listeners.
    /// </summary>
    private static readonly Controller Kontroler = new Controller();

    /// <summary>
    /// 4 bytes at 0x10; segment 0x1000 gives base 0x10000; 3 bytes at 0x20 -&gt; 0x10020..0x10022.
    /// </summary>
    private const string Hex = ":04001000DEADBEEFB4\n:020000021000EC\n:03002000010203D7\n:00000001FF\n";

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void HexPutsBytesAtTheirAddresses(bool zPliku)
    {
        if (zPliku)
            Kontroler.LoadHexFile(new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(Hex))));
        else
            Kontroler.LoadHexText(Hex);

        byte[] oczekiwany = new byte[131072];
        System.Array.Fill(oczekiwany, (byte)0xFF);
        new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }.CopyTo(oczekiwany, 0x10);
        new byte[] { 1, 2, 3 }.CopyTo(oczekiwany, 0x10020);
        Assert.Equal(oczekiwany, Kontroler.firmwareImage);
        Assert.Equal(0x10022, Kontroler.maxAddress);
    }

    [Fact]
    public void WrongChecksumThrowsAndClearsMaxAddress()
    {
        Kontroler.LoadHexText(Hex);
        // Checksum B5 instead of B4 makes the sum 1. The earlier load makes maxAddress nonzero, so
        // the reset is observable.
        Assert.ThrowsAny<System.Exception>(() => Kontroler.LoadHexText(":04001000DEADBEEFB5\n"));
        Assert.Equal(0, Kontroler.maxAddress);
    }

    /// <summary>
    /// Listeners are removed in finally so later tests do not collect these messages.
    /// </summary>
    private static string[] Komunikaty(int ile, params Controller.BootCommand[] polecenia)
    {
        BlockingCollection<string> odebrane = new BlockingCollection<string>();
        Controller.StatusHandler status = (s, e) => odebrane.Add(e.Message);
        Controller.ErrorHandler blad = (s, e) => odebrane.Add("błąd: " + e.Message);
        Kontroler.AddStatusListener(status);
        Kontroler.AddErrorListener(blad);
        try
        {
            foreach (Controller.BootCommand polecenie in polecenia)
                Kontroler.EnqueueCommand(polecenie);
            string[] wynik = new string[ile];
            for (int i = 0; i < ile; i++)
                if (!odebrane.TryTake(out wynik[i], 10000)) wynik[i] = "(brak)";
            return wynik;
        }
        finally
        {
            Kontroler.RemoveStatusListener(status);
            Kontroler.RemoveErrorListener(blad);
        }
    }

    [Fact]
    public void WholeUploadThroughTheDevice()
    {
        Kontroler.LoadHexText(Hex);
        // The CRC texts come from the device as Text replies; the first check fails because no
        // upload has happened yet.
        Assert.Equal(new[] { "CRC niezgodne", "Ladowanie zakonczone", "Uruchomiono Aplikacje", "CRC zgodne", "Uruchomiono Bootloader" },
            Komunikaty(5, Controller.BootCommand.ComputeCrc, Controller.BootCommand.OpenDevice,
                Controller.BootCommand.ComputeCrc, Controller.BootCommand.StartApplication));
    }

    [Fact]
    public void HexReachingTheCrcIsRefusedUntilASmallerOneIsLoaded()
    {
        // 0x10000 + 0xDFFE = 122878, the first CRC byte, so ComputeCrc must refuse.
        Kontroler.LoadHexText(":020000021000EC\n:02DFFE00AABBBC\n:00000001FF\n");
        Assert.Equal(new[] { "błąd: Hex jest zbyt duży, aby zabezpieczyć go CRC !" }, Komunikaty(1, Controller.BootCommand.ComputeCrc));

        Kontroler.LoadHexText(Hex);
        // Reloading resets maxAddress, so a smaller file is accepted again.
        Assert.Equal(0x10022, Kontroler.maxAddress);
    }
}
