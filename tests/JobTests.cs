namespace PRIDABEX.Tests;

public class JobTests
{
    [Fact]
    public void HelpPrintsTheUsageScreen()
    {
        var (_, output) = Pridabex.Run("-?");

        Assert.Contains("Usage: pridabex.exe targetdevice", output);
        Assert.Contains("-(?|H) \t\tDisplays this usage screen.", output);
    }
}
