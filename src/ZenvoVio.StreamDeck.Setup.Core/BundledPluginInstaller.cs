/*
 * Reads a small JSON release description from a stream, checks it, and then copies a plugin
 * archive into a destination directory. The copy keeps its result only if the archive's byte count
 * and SHA-256 digest match the description. ReadReleaseAsync and PrepareAsync both call Validate,
 * so a PluginRelease built in code is checked the same way as one parsed from JSON. The archive is
 * first written to a randomly named partial file in the destination directory. That file is moved
 * over the fixed ArchiveName only after every check passes, and the finally block deletes any
 * partial file left behind.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenvoVio.StreamDeck.Setup.Core;

public static partial class BundledPluginInstaller
{
    public const string ArchiveName = "com.zenvovio.streamdeck.streamDeckPlugin";
    public const string ReleaseFileName = "streamdeck-plugin-release.json";
    public const long MaximumArchiveBytes = 128L * 1024 * 1024;

    public static async Task<PluginRelease> ReadReleaseAsync(
        Stream source,
        CancellationToken cancellationToken = default)
    {
        // The buffer is one byte larger than the 16 KiB limit, so filling it completely means the
        // input is too long. A 16,384-byte input is accepted, while 16,385 bytes or more is
        // rejected.
        var data = new byte[16 * 1024 + 1];
        var bytesRead = await source.ReadAtLeastAsync(
            data,
            data.Length,
            throwOnEndOfStream: false,
            cancellationToken);
        if (bytesRead == data.Length)
            throw new InvalidDataException("The bundled plugin release metadata is too large.");

        PluginRelease? release;
        try
        {
            // Only the bytesRead bytes are parsed. Malformed JSON is rethrown as
            // InvalidDataException, so callers catch one exception type for every metadata
            // problem.
            release = JsonSerializer.Deserialize(data.AsSpan(0, bytesRead), SetupJsonContext.Default.PluginRelease);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The bundled plugin release metadata is invalid.", exception);
        }

        // A JSON document consisting of the literal null deserializes to null rather than
        // throwing, so it needs this separate check.
        if (release is null) throw new InvalidDataException("The bundled plugin release metadata is empty.");
        Validate(release);
        return release;
    }

    public static async Task<string> PrepareAsync(
        PluginRelease release,
        Stream archive,
        string destinationDirectory,
        CancellationToken cancellationToken = default)
    {
        Validate(release);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(destinationDirectory);

        var target = Path.Combine(destinationDirectory, ArchiveName);
        // The leading dot and random GUID keep the partial file apart from the target and from
        // other runs. FileMode.CreateNew fails instead of overwriting an existing file.
        var temporary = Path.Combine(destinationDirectory, $".{Guid.NewGuid():N}.partial");
        // The rented array may be longer than 81,920 bytes. It is returned in the finally block on
        // every path.
        var buffer = ArrayPool<byte>.Shared.Rent(81920);
        try
        {
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var output = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                81920,
                FileOptions.Asynchronous))
            {
                long copied = 0;
                while (true)
                {
                    var read = await archive.ReadAsync(buffer, cancellationToken);
                    if (read == 0) break;
                    copied += read;
                    // The running total is checked before the chunk is hashed or written, so an
                    // oversized stream stops at the first chunk that crosses release.Size.
                    if (copied > release.Size)
                        throw new InvalidDataException("The bundled plugin is larger than its release metadata.");
                    digest.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }

                // The digest is compared only once the length matches exactly, so a truncated
                // stream gets its own error.
                if (copied != release.Size)
                    throw new InvalidDataException("The bundled plugin is incomplete.");
                var actual = digest.GetHashAndReset();
                // Validate has already required 64 hex digits, so this yields 32 bytes whether the
                // letters are upper or lower case.
                var expected = Convert.FromHexString(release.Sha256);
                if (!CryptographicOperations.FixedTimeEquals(actual, expected))
                    throw new InvalidDataException(
                        "The bundled plugin failed its integrity check. Download setup again.");
                await output.FlushAsync(cancellationToken);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Cancellation is checked one last time before this point. An existing archive with
            // the same name is then replaced.
            File.Move(temporary, target, overwrite: true);
            return target;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
            // After a successful move the partial file no longer exists, so this deletes it only
            // after a failure or cancellation.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static void Validate(PluginRelease release)
    {
        ArgumentNullException.ThrowIfNull(release);
        if (release.Archive != ArchiveName)
            throw new InvalidDataException("Unexpected bundled plugin archive name.");
        if (release.Version is null ||
            !PluginVersionPattern().IsMatch(release.Version) ||
            !Version.TryParse(release.Version, out _))
            throw new InvalidDataException("The bundled plugin version is invalid.");
        if (release.Sha256 is null || !DigestPattern().IsMatch(release.Sha256))
            throw new InvalidDataException("The bundled plugin checksum is invalid.");
        // The allowed size runs from 1 byte to 128 MiB (134,217,728 bytes).
        if (release.Size <= 0 || release.Size > MaximumArchiveBytes)
            throw new InvalidDataException("The bundled plugin size is invalid.");
        // The action count must lie between 1 and 1,024 inclusive.
        if (release.ActionCount is <= 0 or > 1_024)
            throw new InvalidDataException("The bundled plugin action count is invalid.");
        if (!IsPlatformVersion(release.MinimumStreamDeckVersion) ||
            !IsPlatformVersion(release.MinimumMacOSVersion) ||
            !IsPlatformVersion(release.MinimumWindowsVersion))
            throw new InvalidDataException("The bundled plugin requirements are invalid.");
    }

    private static bool IsPlatformVersion(string? value) =>
        value is not null && PlatformVersionPattern().IsMatch(value);

    [GeneratedRegex(@"\A[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+\z", RegexOptions.CultureInvariant)]
    private static partial Regex PluginVersionPattern();

    [GeneratedRegex(@"\A[0-9a-fA-F]{64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex DigestPattern();

    /// <summary>
    /// The value must have one to four dot-separated parts of one to five digits each. "10.15.7"
    /// passes, while "6.5.0.0.1" and "123456" fail.
    /// </summary>
    [GeneratedRegex(@"\A[0-9]{1,5}(\.[0-9]{1,5}){0,3}\z", RegexOptions.CultureInvariant)]
    private static partial Regex PlatformVersionPattern();
}
