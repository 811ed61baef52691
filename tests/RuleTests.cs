/*
 * Checks the program's limits from outside: key sizes outside 1 to 32 GB, the cluster size option
 * and its defaults, a format that fails, label filtering, and the refused mix of the MS-DOS boot
 * record with FreeDOS. Refusals are checked by exit code and by image bytes that stay zero.
 */
namespace PRIDABEX.Tests;

public class RuleTests
{
    const long MB = 1L << 20;
    const long GB = 1L << 30;
    const long Volume = 63 * 512;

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
        // The first 512 bytes are still zero, so the MBR was never written.
        Assert.All(UsbKeys.ReadBytes(image, 0, 512), b => Assert.Equal(0, b));
    }

    [Theory]
    [InlineData(2 * GB, "-A:16K", 32, null)]
    [InlineData(2 * GB, "-A:1000", 8, "Invalid cluster size specified: 1000, using default.")]
    [InlineData(8 * GB, "", 16, null)]
    public void ClusterSize(long size, string option, int sectorsPerCluster, string? message)
    {
        using var keys = new UsbKeys();
        string image = keys.Attach('E', size);

        var (code, output) = keys.Run("E -Y " + option);

        Assert.Equal(0, code);
        Assert.Equal(sectorsPerCluster, UsbKeys.ReadBytes(image, Volume + 0x0D, 1)[0]);
        if (message != null)
        {
            Assert.Contains(message, output);
        }
    }

    [Fact]
    public void FormatThatFailsFailsTheJob()
    {
        using var keys = new UsbKeys();
        keys.Attach('E', GB);

        // 1 GB / 32 KB = 32768 clusters, under the 65525 that FAT32 needs.
        var (code, output) = keys.Run("E -Y -A:32K"); // under 65525 clusters: no FAT32

        Assert.Equal(2, code);
        Assert.DoesNotContain("Format completed successfully.", output);
    }

    [Fact]
    public void LabelLosesTheCharactersParseLabelDropsAndIsCutTo11()
    {
        using var keys = new UsbKeys();
        keys.Attach('E', 2 * GB);

        // Dropping . * + , ; = ? [ ] | leaves ABCDEFGHIJKLMNOP, and its first 11 characters are
        // ABCDEFGHIJK.
        Assert.Equal(0, keys.Run("E -Y -V:A.B*C+D,E;F=G?H[I]J|KLMNOP").Code);

        Assert.Contains("\tE:\t\t\tABCDEFGHIJK\n", keys.Run("").Output);
    }

    [Fact]
    public void MsDosBootRecordWithFreeDosIsRefused()
    {
        using var keys = new UsbKeys();
        string image = keys.Attach('E', 2 * GB);

        Assert.Equal(6, keys.Run("E -Y -MSB -FDB").Code);

        // 63 × 512 + 512 bytes covers the MBR through the volume boot sector.
        Assert.All(UsbKeys.ReadBytes(image, 0, (int)Volume + 512), b => Assert.Equal(0, b));
    }
}
