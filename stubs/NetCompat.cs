// Stand-in for the .NET 5+ members that net48 lacks and the Polyfill package does not add:
// HttpRequestException.StatusCode, Path.IsPathFullyQualified and, in the launcher,
// FolderBrowserDialog.UseDescriptionForTitle, as C# 14 extension members.
using System.Net;
using System.Net.Http;

static class NetCompat
{
    extension(HttpRequestException e)
    {
        /// <summary>Kept in Exception.Data, since net48's exception has no status code.</summary>
        public HttpStatusCode? StatusCode
        {
            get => e.Data["StatusCode"] as HttpStatusCode?;
            set => e.Data["StatusCode"] = value;
        }
    }

    extension(Path)
    {
        public static bool IsPathFullyQualified(string path) =>
            path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/')
            || path.StartsWith(@"\\", StringComparison.Ordinal)
            || Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal);
    }

#if WINFORMS
    extension(System.Windows.Forms.FolderBrowserDialog d)
    {
        /// <summary>net48's dialog has no such option: it shows the description inside.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }
#endif
}
