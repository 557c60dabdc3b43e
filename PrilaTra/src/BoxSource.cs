using System.Security.Cryptography;
using System.Text;

namespace PrilaTra;

/// <summary>Where the box-office charts and their saved copies come from.</summary>
internal static class BoxSource
{
    /// <summary>
    /// The data root for feeds and artwork. Skin.Attach sets the same rule; the default covers
    /// anything that reads a feed before a skin is attached.
    /// </summary>
    internal static Func<string> ResolveRoot = () => RelayHost.Original
        ?? Environment.GetEnvironmentVariable("GALRETO_DATA_ROOT")
        ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// One box-office tab through the shared feed cache, so the home hero and the cinema wall
    /// read the same saved chart; force skips the 30-minute freshness.
    /// </summary>
    internal static Task<FeedBatch> Chart(string tab, bool force, CancellationToken ct) =>
        FeedStore.Fetch(ResolveRoot(), "boxoffice", tab, DateTime.Today, force,
            t => Metadata.Get("boxoffice", tab, t), ct);
}

/// <summary>
/// Artwork bytes kept on disk under galreto-feeds, the folders the storage page counts and
/// "Clear cache" removes.
/// </summary>
internal static class BoxArtwork
{
    // The same ceiling LoadArt puts on a download, and the age after which FeedStore stops
    // trusting a saved chart.
    const long Limit = 6 * 1024 * 1024;
    static readonly TimeSpan lifetime = TimeSpan.FromDays(14);

    static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// The file for a box-office image, or null for any other address. Only the TMDB image
    /// addresses Metadata.Read builds are box-office art; catalogue art goes to CatalogPath.
    /// </summary>
    internal static string? FileFor(string address, string root) =>
        address.StartsWith("https://image.tmdb.org/t/p/", StringComparison.Ordinal)
            ? Path.Combine(root, "galreto-feeds", "art", Hash(address) + ".img")
            : null;

    /// <summary>The file for a catalogue image; the key is the address or a relay artwork key.</summary>
    internal static string CatalogPath(string key, string root) =>
        Path.Combine(root, "galreto-feeds", "catalog-art", Hash(key) + ".img");

    /// <summary>
    /// True for a non-empty file within the size limit written in the last 14 days. A write time
    /// in the future (clock moved back) is not fresh.
    /// </summary>
    internal static bool Fresh(string? file)
    {
        if (file == null) return false;
        var info = new FileInfo(file);
        if (!info.Exists || info.Length is 0 or > Limit) return false;
        var age = DateTime.UtcNow - info.LastWriteTimeUtc;
        return age >= TimeSpan.Zero && age <= lifetime;
    }

    /// <summary>The saved bytes when the file is fresh, otherwise null so the caller fetches.</summary>
    internal static async Task<byte[]?> Read(string? path, CancellationToken ct)
    {
        if (!Fresh(path)) return null;
        // A file removed or locked since the check (cache clearing, another window writing) reads
        // as not stored.
        try { return await File.ReadAllBytesAsync(path!, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Writes through a unique temporary file moved over the target, so a reader never sees half
    /// an image. A failed write only loses the disk copy.
    /// </summary>
    internal static async Task Store(string file, byte[] bytes, CancellationToken ct)
    {
        string tmp = file + "." + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllBytesAsync(tmp, bytes, ct).ConfigureAwait(false);
            File.Move(tmp, file, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        finally { try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}
