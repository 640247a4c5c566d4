using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace AssetOnlineLauncher;

public static class Authenticode
{
    /// <summary>Throws unless the file carries an Authenticode signature whose certificate chains
    /// to a trusted root and, when expectedSubject is given, names it. Revocation is not looked up
    /// online.</summary>
    public static void Require(string file, string expectedSubject)
    {
        var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
        var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (!chain.Build(cert))
            throw new SecurityException($"서명 인증서를 신뢰할 수 없습니다: {cert.Subject} " +
                                        string.Join(", ", chain.ChainStatus.Select(s => s.StatusInformation.Trim())));
        if (expectedSubject != "" && cert.Subject.IndexOf(expectedSubject, StringComparison.OrdinalIgnoreCase) < 0)
            throw new SecurityException($"서명한 곳이 다릅니다: {cert.Subject}");
    }
}
