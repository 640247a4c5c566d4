namespace PcPatch;

/// <summary>
/// 배포 저장소 레이아웃(콘텐츠 패치 v2).
///
///   {channel}/release.json          채널별 최신 서명 릴리스
///   {channel}/history/{seq:D10}.json 채널별 릴리스 이력
///   objects/{앞2글자}/{sha256}       채널 공용 파일 객체(내용 주소 저장소)
///   {channel}/withdrawn.json        게시 취소된 릴리스의 경계
///   download/AssetOnlineLauncher.exe 고정 전체 런처
///   download/AssetOnlineLauncher.exe.sha256.txt 사람이 확인하는 64자리 요청 키
/// </summary>
public static class RepoLayout
{
    public const string Product = "dalvozo-pc";
    public const string LauncherDownload = "download/AssetOnlineLauncher.exe";
    public const string LauncherDownloadHash = "download/AssetOnlineLauncher.exe.sha256.txt";
    public const string DownloadCacheControl = "public, max-age=300";
    public static readonly string[] Channels = { "live", "test" };

    public static bool IsChannel(string c) => Array.IndexOf(Channels, c) >= 0;
    public static string Release(string channel) => channel + "/release.json";
    /// <summary>
    /// D10 pads the sequence, so 42 becomes 0000000042 and names sort in release order.
    /// </summary>
    public static string History(string channel, long seq) => channel + "/history/" + seq.ToString("D10") + ".json";
    /// <summary>
    /// Objects are fanned out by the first two hex characters of the hash; the input must have at
    /// least two characters or slicing throws.
    /// </summary>
    public static string Object(string sha256) => "objects/" + sha256[..2] + "/" + sha256;
    public const string ManifestCacheControl = "public, max-age=30";
    /// <summary>
    /// Content-addressed objects never change under one key, so a one-year immutable cache is used.
    /// </summary>
    public const string ObjectCacheControl = "public, max-age=31536000, immutable";
    public static string Withdrawn(string channel) => channel + "/withdrawn.json";
}
