namespace PcPatch;

/// <summary>Manifest paths: relative, '/'-separated, and always inside the install folder.</summary>
public static class SafePath
{
    // What a Windows file name can't hold; ':' also rules out drive-qualified paths.
    private static readonly char[] Forbidden =
        "<>:\"|?*\\".Concat(Enumerable.Range(0, 32).Select(i => (char)i)).ToArray();

    public static bool IsValid(string rel, out string reason)
    {
        // reason is "" exactly when valid. "a//b", "./a" and "/etc/passwd" (empty first segment)
        // fail the segment rule.
        reason = string.IsNullOrEmpty(rel) ? "빈 경로"
            : rel.IndexOfAny(Forbidden) >= 0 ? "쓸 수 없는 문자"
            : rel.Split('/').Any(s => s is "" or "." or "..") ? "빈 구간, '.' 또는 '..'"
            : "";
        return reason == "";
    }

    public static string Resolve(string root, string rel)
    {
        if (!IsValid(rel, out var reason))
            throw new PatchSecurityException($"허용되지 않는 경로입니다({reason}): {rel}");
        // Ending the root with one separator stops "C:\Game" prefix-matching "C:\GameX\..."; the
        // ordinal compare rejects any case difference.
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(rootFull, rel.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(rootFull, StringComparison.Ordinal))
            throw new PatchSecurityException($"설치 폴더 밖을 가리키는 경로입니다: {rel}");
        return full;
    }
}
