using System.Text;
using GarleraProg;
using Xunit;

public class PacketTests
{
    [Fact]
    public void BootAndAppFramesRoundTrip()
    {
        byte[] dane = Encoding.ASCII.GetBytes("blok");
        BootPacket boot = new BootPacket();
        Assert.True(boot.Parse(new BootPacket().Build(0, BootPacket.PacketCode.WriteBlock, dane), false));
        Assert.Equal(BootPacket.PacketCode.WriteBlock, boot.Code);
        Assert.Equal(dane, boot.Payload);

        AppPacket app = new AppPacket();
        Assert.True(app.Parse(new AppPacket().Build(0, AppPacket.AppPacketCode.Restart, null), false));
        Assert.Equal(AppPacket.AppPacketCode.Restart, app.Code);
        Assert.Empty(app.Payload);
    }

    [Fact]
    public void DamagedShortOrMissingFramesAreRefused()
    {
        byte[] ramka = new BootPacket().Build(0, BootPacket.PacketCode.Text, Encoding.ASCII.GetBytes("CRC"));
        // Flips one bit of the frame; with false it is refused, with true the same frame is
        // accepted.
        ramka[6] ^= 0x01;
        BootPacket pakiet = new BootPacket();
        Assert.False(pakiet.Parse(ramka, false));
        Assert.True(pakiet.Parse(ramka, true));

        // A frame missing its last byte, a null frame and a two-byte frame are all refused.
        Assert.False(pakiet.Parse(ramka[..^1], false));
        Assert.False(pakiet.Parse(null, false));
        Assert.False(new AppPacket().Parse(new byte[] { 0x55, 0 }, false));
    }

    [Fact]
    public void CrcOfKnownInput()
    {
        // Offset 1 and count 9 skip the leading 'x', showing the arguments are offset and length.
        Assert.Equal(0x29B1, BootPacket.CalculateCrc(Encoding.ASCII.GetBytes("x123456789"), 1, 9));
    }
}
