// Test certificates made at test time with BouncyCastle: a root, certificates it issues, a .pfx.
using System;
using System.IO;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

static class TestCerts
{
    /// <summary>
    /// One generator is shared by key generation, certificate signing and saving the .pfx.
    /// </summary>
    static readonly SecureRandom Random = new SecureRandom();

    public static AsymmetricCipherKeyPair NewKey()
    {
        var gen = new RsaKeyPairGenerator();
        gen.Init(new KeyGenerationParameters(Random, 1024));
        return gen.GenerateKeyPair();
    }

    // A certificate for subject, signed by issuerKey (self-signed when issuer is null).
    public static X509Certificate Issue(string subject, AsymmetricCipherKeyPair key, X509Certificate issuer, AsymmetricCipherKeyPair issuerKey, int fromDays = -1, int toDays = 365)
    {
        var gen = new X509V3CertificateGenerator();
        gen.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
        gen.SetSubjectDN(new X509Name(subject));
        // A self-signed certificate names itself as issuer; otherwise the issuer's subject is
        // copied, which is how a chain is matched by name.
        gen.SetIssuerDN(issuer?.SubjectDN ?? new X509Name(subject));
        // By default validity starts one day back, so a new certificate is already valid, and ends
        // a year ahead; negative values for both days, such as -30 and -1, give an expired
        // certificate.
        gen.SetNotBefore(DateTime.UtcNow.AddDays(fromDays));
        gen.SetNotAfter(DateTime.UtcNow.AddDays(toDays));
        gen.SetPublicKey(key.Public);
        // The BasicConstraints extension is critical and marks only self-signed certificates as
        // CAs.
        gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(issuer == null));
        // Signed with the issuer's private key, or with the certificate's own key when issuerKey
        // is null.
        return gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", (issuerKey ?? key).Private, Random));
    }

    public static void SavePfx(string path, string password, X509Certificate cert, AsymmetricCipherKeyPair key)
    {
        var store = new Pkcs12StoreBuilder().Build();
        // The key entry carries only the leaf certificate, under the alias "key".
        store.SetKeyEntry("key", new AsymmetricKeyEntry(key.Private), new[] { new X509CertificateEntry(cert) });
        using (var file = File.Create(path))
            store.Save(file, password.ToCharArray(), Random);
    }

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "tvan-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The trailing separator lets callers append a file name directly.
        return dir + Path.DirectorySeparatorChar;
    }
}
