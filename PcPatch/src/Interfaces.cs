namespace PcPatch;

/// <summary>Recupero degli item (chunk/anchor/firme) da una sorgente (HTTP/catena/mirror).</summary>
public interface IPatchSource : IDisposable
{
    /// <summary>
    /// Returns null when the source cannot be reached, so callers must treat null as unreachable
    /// rather than empty; maxBytes caps how much is read for small items and signatures.
    /// </summary>
    Task<byte[]?> GetSmallAsync(string key, int maxBytes, CancellationToken ct);   // firme; null = irraggiungibile
    /// <summary>
    /// Throws if the source is unreachable instead of signalling with a return value.
    /// </summary>
    Task DownloadAsync(string key, string destFile, long expectedSize, Action<int>? onChunk, CancellationToken ct); // throw se irraggiungibile
}

/// <summary>Store del repo aggregatore (filesystem SSD o S3/MinIO).</summary>
public interface IRepoStore
{
    Task<byte[]?> GetAsync(string key, CancellationToken ct);
    Task<bool> ExistsAsync(string key, CancellationToken ct);
    Task PutFileAsync(string key, string path, string contentType, string cacheControl, CancellationToken ct);
    Task PutBytesAsync(string key, byte[] data, string contentType, string cacheControl, CancellationToken ct);
    Task DeleteAsync(string key, CancellationToken ct);
    Task<List<string>> ListAsync(string prefix, CancellationToken ct);
}
