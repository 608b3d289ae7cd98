/*
 * Checks BundledPluginInstaller against the package copied into the test output folder. The
 * shipped metadata and archive are read once into static fields, which SetupPageTests also
 * imports. Each rule test breaks exactly one thing and expects InvalidDataException: one metadata
 * property, the metadata size, or the archive's length or last byte. xUnit builds a new instance
 * for every test, so each test gets its own empty temporary destination and the file-count
 * assertions see only what PrepareAsync wrote.
 */
namespace ZenvoVio.StreamDeck.Setup.Tests;

using System.Text;
using System.Text.Json.Nodes;
using ZenvoVio.StreamDeck.Setup.Core;

public sealed class BundledPluginInstallerTests
{
    internal static readonly string Package = Path.Combine(AppContext.BaseDirectory, "package");
    internal static readonly byte[] Metadata = File.ReadAllBytes(Path.Combine(Package, BundledPluginInstaller.ReleaseFileName));
    internal static readonly byte[] Archive = File.ReadAllBytes(Path.Combine(Package, BundledPluginInstaller.ArchiveName));
    /// <summary>
    /// Parsed synchronously in the static initializer, so a shipped metadata file that fails
    /// validation breaks every test that touches these fields.
    /// </summary>
    internal static readonly PluginRelease Release = BundledPluginInstaller.ReadReleaseAsync(new MemoryStream(Metadata)).GetAwaiter().GetResult();

    private readonly string _destination = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public async Task Shipped_archive_prepares_against_its_metadata_and_replaces_an_existing_target()
    {
        Assert.Equal(15, Release.ActionCount);
        var existing = Path.Combine(_destination, BundledPluginInstaller.ArchiveName);
        // Puts a file with other content at the target name, so the test proves PrepareAsync
        // overwrites it rather than failing or writing beside it.
        await File.WriteAllTextAsync(existing, "an older plugin");

        var target = await BundledPluginInstaller.PrepareAsync(Release, new MemoryStream(Archive), _destination);

        Assert.Equal(existing, target);
        Assert.Equal(Archive, await File.ReadAllBytesAsync(target));
        Assert.Single(Directory.GetFiles(_destination));
    }

    [Theory]
    [InlineData("archive", "\"other.streamDeckPlugin\"")]
    [InlineData("version", "\"1.2.3\"")]
    [InlineData("version", "\"1.2.3.99999999999\"")]
    [InlineData("version", "null")]
    [InlineData("sha256", "\"abc\"")]
    [InlineData("size", "0")]
    [InlineData("size", "134217729")]
    [InlineData("actionCount", "0")]
    [InlineData("actionCount", "1025")]
    [InlineData("minimumStreamDeckVersion", "\"6.x\"")]
    [InlineData("minimumMacOSVersion", "\"123456\"")]
    [InlineData("minimumWindowsVersion", "\"10.0.19041.0.1\"")]
    public async Task ReadReleaseAsync_rejects_each_broken_rule(string property, string json)
    {
        var metadata = JsonNode.Parse(Metadata)!;
        // The inline value is parsed as JSON, so "null" becomes a JSON null and "0" a number.
        // Every other property keeps its valid shipped value, so only the named rule can trigger
        // the rejection.
        metadata[property] = JsonNode.Parse(json);

        await Assert.ThrowsAsync<InvalidDataException>(() => BundledPluginInstaller.ReadReleaseAsync(new MemoryStream(Encoding.UTF8.GetBytes(metadata.ToJsonString()))));
    }

    [Theory]
    [InlineData("{\"archive\":")]
    [InlineData("null")]
    public async Task ReadReleaseAsync_rejects_invalid_or_null_json(string json) =>
        await Assert.ThrowsAsync<InvalidDataException>(() => BundledPluginInstaller.ReadReleaseAsync(new MemoryStream(Encoding.UTF8.GetBytes(json))));

    [Fact]
    public async Task ReadReleaseAsync_takes_16_KiB_and_rejects_one_byte_more()
    {
        // Pads with spaces, which JSON ignores, to exactly 16 * 1024 = 16384 bytes. The shipped
        // metadata must be shorter than that, or the repeat count goes negative.
        var padded = Metadata.Concat(Enumerable.Repeat((byte)' ', 16 * 1024 - Metadata.Length)).ToArray();
        await BundledPluginInstaller.ReadReleaseAsync(new MemoryStream(padded));

        await Assert.ThrowsAsync<InvalidDataException>(() => BundledPluginInstaller.ReadReleaseAsync(new MemoryStream([.. padded, (byte)' '])));
    }

    [Theory]
    [InlineData(1, 0)]
    [InlineData(-1, 0)]
    [InlineData(0, 1)]
    public async Task PrepareAsync_rejects_a_longer_shorter_or_changed_archive_and_leaves_no_file(int lengthChange, byte flip)
    {
        // (1, 0) appends one zero byte. (-1, 0) drops the last byte. (0, 1) keeps the length and
        // flips the low bit of the last byte, so only the content check can catch it.
        var archive = Archive.Concat(new byte[Math.Max(lengthChange, 0)]).Take(Archive.Length + lengthChange).ToArray();
        archive[^1] ^= flip;

        await Assert.ThrowsAsync<InvalidDataException>(() => BundledPluginInstaller.PrepareAsync(Release, new MemoryStream(archive), _destination));
        // Rejection must leave the destination empty, with no partial or temporary file.
        Assert.Empty(Directory.GetFiles(_destination));
    }
}
