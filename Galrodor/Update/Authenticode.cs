using System.Security.Cryptography.X509Certificates;

namespace Galrodor.Update;

public static class Authenticode
{
    /// <summary>Common name of the file's Authenticode certificate when its chain verifies;
    /// null for an unsigned file, a broken chain or any other failure.</summary>
    public static string? Signer(string path)
    {
        try
        {
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            using var chain = new X509Chain();
            return chain.Build(cert) ? cert.GetNameInfo(X509NameType.SimpleName, false) : null;
        }
        catch { return null; }
    }
}
