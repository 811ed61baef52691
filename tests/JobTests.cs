using System.Text;

namespace PRIDABEX.Tests;

public class JobTests
{
    const long GB = 1L << 30;
    /// <summary>
    /// 63 hidden sectors × 512 = 32256, the byte offset of the first partition and of its boot
    /// sector.
    /// </summary>
    const long Volume = 63 * 512;

    [Fact]
    public void HelpPrintsTheUsageScreen()
    {
        using var keys = new UsbKeys();

        var (_, output) = keys.Run("-?");

        Assert.Contains("Usage: pridabex.exe targetdevice", output);
        Assert.Contains("-(?|H) \t\tDisplays this usage screen.", output);
    }

    [Fact]
    public void ListingShowsTheAttachedKeys()
    {
        using var keys = new UsbKeys();
        keys.Attach('D', 2 * GB);
        keys.Attach('E', 2 * GB);

        var (_, output) = keys.Run("");

        Assert.Contains("\tD:\t", output);
        Assert.Contains("\tE:\t", output);
    }

    [Fact]
    public void ChoosingTheDrive()
    {
        using (var none = new UsbKeys())
        {
            // No image in the folder means no key is found, giving exit code 5.
            Assert.Equal(5, none.Run("E -Y").Code);
        }

        using var keys = new UsbKeys();
        keys.Attach('E', 2 * GB);
        var (code, output) = keys.Run("Q -Y", "exit\n");

        Assert.Contains("Invalid drive letter specified: \"Q\"", output);
        Assert.Equal(1, code);
        // Q has no image, so it is refused with code 1 both as an argument and when the letter
        // comes only from standard input.
        Assert.Equal(1, keys.Run("-Y", "Q\n").Code);
    }

    [Fact]
    public void FormatWritesTheMbrAndTheFreeDosBootRecords()
    {
        using var keys = new UsbKeys();
        string other = keys.Attach('D', 2 * GB);
        string image = keys.Attach('M', 2 * GB); // physical disk 10

        Assert.Equal(0, keys.Run("M -Y -V:TOOLS").Code);

        // The first sector of the other key stays all zeros, so only the chosen disk was written.
        Assert.Equal(new byte[512], UsbKeys.ReadBytes(other, 0, 512));

        byte[] mbr = UsbKeys.ReadBytes(image, 0, 512);
        // Partition entry 1 at 0x1BE: 0x80 marks it active, type 0x0C at 0x1C2 is FAT32 with LBA,
        // and the start LBA at 0x1C6 is 63.
        Assert.Equal(0x80, mbr[0x1BE]);
        Assert.Equal(0x0C, mbr[0x1C2]);
        Assert.Equal(63u, BitConverter.ToUInt32(mbr, 0x1C6));
        Assert.Equal(new byte[] { 0x55, 0xAA }, mbr[0x1FE..]);
        byte[] boot = UsbKeys.ReadBytes(image, Volume, 512);
        // Jump bytes EB 58 90 and OEM name MSWIN4.1; 0x40 holds drive number 0x80, and 0x0D holds
        // 8 sectors per cluster (4 KB) on a 2 GB key.
        Assert.Equal("\xEB\x58\x90MSWIN4.1", Encoding.Latin1.GetString(boot, 0, 11));
        Assert.Equal(0x80, boot[0x40]);
        Assert.Equal(8, boot[0x0D]);
        Assert.StartsWith("FAT32   ", Encoding.Latin1.GetString(boot, 0x52, 0x1FE - 0x52));
        Assert.Contains("FreeDOS boot record: cannot load KERNEL.SYS", Encoding.Latin1.GetString(boot));
        // The backup boot sector, 6 sectors into the volume, must match the primary one.
        Assert.Equal(boot, UsbKeys.ReadBytes(image, Volume + 6 * 512, 512));
        Assert.Contains("\tM:\t\t\tTOOLS\n", keys.Run("").Output);
    }

    [Fact]
    public void MsDosBootRecord()
    {
        using var keys = new UsbKeys();
        string image = keys.Attach('E', 2 * GB);

        Assert.Equal(0, keys.Run("E -Y -MSB").Code);

        string boot = Encoding.Latin1.GetString(UsbKeys.ReadBytes(image, Volume, 512));
        Assert.Contains("MS-DOS boot record: cannot load IO.SYS", boot);
    }

    [Fact]
    public void FreeDosKeyGetsTheFreeDosFiles()
    {
        using var keys = new UsbKeys();
        keys.Attach('E', 2 * GB);

        Assert.Equal(0, keys.Run("E -Y -B").Code);

        // With backslash as an ordinary character on Unix, files written to E:\ appear in the
        // working folder under names that begin with E:\.
        Assert.True(File.Exists(Path.Combine(keys.Folder, @"E:\KERNEL.SYS")));
        Assert.True(File.Exists(Path.Combine(keys.Folder, @"E:\COMMAND.COM")));
        Assert.True(Directory.Exists(Path.Combine(keys.Folder, @"E:\Locale")));
    }

    [Fact]
    public void FieldKeyGetsTheFieldFolder()
    {
        using var keys = new UsbKeys();
        keys.Attach('E', 2 * GB);
        // Without a field folder the job fails with code 3.
        Assert.Equal(3, keys.Run("E -Y -VI").Code);

        // field, in the working folder, is copied to the key root together with its subfolders.
        Directory.CreateDirectory(Path.Combine(keys.Folder, "field/sub"));
        File.WriteAllText(Path.Combine(keys.Folder, "field/a.txt"), "a");
        File.WriteAllText(Path.Combine(keys.Folder, "field/b.txt"), "b");
        File.WriteAllText(Path.Combine(keys.Folder, "field/sub/c.txt"), "c");
        Assert.Equal(0, keys.Run("E -Y -VI").Code);

        string copy = Path.Combine(keys.Folder, @"E:\");
        Assert.Equal("a", File.ReadAllText(Path.Combine(copy, "a.txt")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(copy, "b.txt")));
        Assert.Equal("c", File.ReadAllText(Path.Combine(copy, "sub/c.txt")));

        // A copy that fails in a subfolder (sub/c.txt is already on the key) fails the job
        File.Delete(Path.Combine(copy, "a.txt"));
        // Removing a and b lets their copies succeed, so any failure comes from sub/c.txt alone.
        File.Delete(Path.Combine(copy, "b.txt"));
        Assert.Equal(3, keys.Run("E -Y -VI").Code);
    }
}
