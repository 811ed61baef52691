namespace PRIDABEX.Tests;

public class RuleTests
{
    const long MB = 1L << 20;
    const long GB = 1L << 30;

    [Theory]
    [InlineData(512 * MB, "USB Key sizes below 1GB are not supported.")]
    [InlineData(32 * GB, "USB Key sizes over 32GB are currently not supported.")]
    public void KeySizesOutsideOneTo32GBAreRefusedBeforeAnythingIsWritten(long size, string message)
    {
        using var keys = new UsbKeys();
        string image = keys.Attach('E', size);

        var (code, output) = keys.Run("E -Y");

        Assert.Contains(message, output);
        Assert.Equal(4, code);
        byte[] firstSector = new byte[512];
        using (var file = File.OpenRead(image))
        {
            file.ReadExactly(firstSector);
        }
        Assert.All(firstSector, b => Assert.Equal(0, b));
    }
}
