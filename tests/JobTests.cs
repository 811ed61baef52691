namespace PRIDABEX.Tests;

public class JobTests
{
    const long GB = 1L << 30;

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
            Assert.Equal(5, none.Run("E -Y").Code);
        }

        using var keys = new UsbKeys();
        keys.Attach('E', 2 * GB);
        var (code, output) = keys.Run("Q -Y", "exit\n");

        Assert.Contains("Invalid drive letter specified: \"Q\"", output);
        Assert.Equal(1, code);
    }
}
