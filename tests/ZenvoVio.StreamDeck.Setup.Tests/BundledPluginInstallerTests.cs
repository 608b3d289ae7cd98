namespace ZenvoVio.StreamDeck.Setup.Tests;

using ZenvoVio.StreamDeck.Setup.Core;

public sealed class BundledPluginInstallerTests
{
    private static readonly string Package = Path.Combine(AppContext.BaseDirectory, "package");

    [Fact]
    public async Task Shipped_release_reads_and_its_archive_prepares()
    {
        await using var metadata = File.OpenRead(Path.Combine(Package, BundledPluginInstaller.ReleaseFileName));
        var release = await BundledPluginInstaller.ReadReleaseAsync(metadata);
        Assert.Equal(BundledPluginInstaller.ArchiveName, release.Archive);
        Assert.Equal(15, release.ActionCount);

        var destination = Directory.CreateTempSubdirectory().FullName;
        await using var archive = File.OpenRead(Path.Combine(Package, release.Archive));
        var target = await BundledPluginInstaller.PrepareAsync(release, archive, destination);

        Assert.Equal(Path.Combine(destination, BundledPluginInstaller.ArchiveName), target);
        Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(Package, release.Archive)), await File.ReadAllBytesAsync(target));
    }
}
