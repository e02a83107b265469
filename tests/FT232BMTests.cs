using System.Collections.Concurrent;
using FT232;
using GarleraProg;
using Xunit;

public class FT232BMTests
{
    [Fact]
    public void FrameWrittenToTheDeviceIsAnsweredThroughZdarzenie()
    {
        FT232BM urzadzenie = new FT232BM();
        // Expects exactly one device, opened as index 0.
        Assert.Equal(1u, urzadzenie.Number_devices_in_system);
        Assert.True(urzadzenie.Open(0));
        Assert.True(urzadzenie.IsOpen);

        BlockingCollection<byte[]> odebrane = new BlockingCollection<byte[]>();
        urzadzenie.Zdarzenie += (s, e) => odebrane.Add(e.dane);
        urzadzenie.start_device();
        // The device answers StartBootloader with a Ready frame through Zdarzenie.
        urzadzenie.write(new BootPacket().Build(0, BootPacket.PacketCode.StartBootloader, null));

        Assert.True(odebrane.TryTake(out byte[] ramka, 5000));
        BootPacket odpowiedz = new BootPacket();
        Assert.True(odpowiedz.Parse(ramka, false));
        Assert.Equal(BootPacket.PacketCode.Ready, odpowiedz.Code);

        urzadzenie.stop_device();
        urzadzenie.Close();
        Assert.False(urzadzenie.IsOpen);
    }
}
