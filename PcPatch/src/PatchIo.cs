namespace PcPatch;

public static class PatchIo
{
    /// <summary>Writes src into destFile, refusing as soon as it grows past expectedSize and
    /// when it ends short of it.</summary>
    public static async Task CopyLimitedAsync(Stream src, string destFile, long expectedSize, Action<int>? onChunk, CancellationToken ct)
    {
        using var dst = new FileStream(destFile, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        var buf = new byte[81920];
        long total = 0; int n;
        while ((n = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            total += n;
            if (total > expectedSize) throw new PatchSecurityException($"받은 파일이 목록의 크기({expectedSize})보다 큽니다.");
            await dst.WriteAsync(buf, 0, n, ct);
            onChunk?.Invoke(n);
        }
        if (total != expectedSize) throw new PatchSecurityException($"받은 파일이 목록의 크기({expectedSize})보다 작습니다.");
    }
}
