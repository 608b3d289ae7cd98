namespace ZenvoVio.StreamDeck.Setup.Tests;

using System.Text;
using ZenvoVio.StreamDeck.Setup.Core;

public sealed class BundledPluginInstallerTests
{
    private const string GoodMetadata = """
        {"archive":"com.zenvovio.streamdeck.streamDeckPlugin","version":"1.2.3.4",
         "sha256":"0000000000000000000000000000000000000000000000000000000000000000","size":10,
         "actionCount":15,"minimumStreamDeckVersion":"6.5","minimumMacOSVersion":"12",
         "minimumWindowsVersion":"10.0.19041"}
        """;

    [Fact]
    public async Task ReadReleaseAsync_reads_good_metadata()
    {
        var release = await BundledPluginInstaller.ReadReleaseAsync(new MemoryStream(Encoding.UTF8.GetBytes(GoodMetadata)));

        Assert.Equal(
            new PluginRelease(BundledPluginInstaller.ArchiveName, "1.2.3.4", new string('0', 64), 10, 15, "6.5", "12", "10.0.19041"),
            release);
    }
}
