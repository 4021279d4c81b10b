// Stand-in for VNPT_CA.CryptokiLib, the certificate authority's library that can't be had here.
// Only the members TVANUtility calls, doing the checks for real with System.Security.Cryptography:
// validity dates, the chain to a given root certificate, RSA signature verification.
// A certificate is given either as a file path or as base64 DER.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VNPT_CA.CryptokiLib
{
    public class CertificateInfo
    {
        public string Base64X509 { get; set; }

        public string Subject
        {
            get { return new X509Certificate2(Convert.FromBase64String(Base64X509)).Subject; }
        }
    }

    public static class ServerSide
    {
        static X509Certificate2 Load(string certificate)
        {
            return File.Exists(certificate) ? new X509Certificate2(certificate) : new X509Certificate2(Convert.FromBase64String(certificate));
        }

        static bool InDate(X509Certificate2 cert)
        {
            DateTime now = DateTime.Now;
            return cert.NotBefore <= now && now <= cert.NotAfter;
        }

        // True when the certificate can be read and, with checkDate, is within its validity dates.
        public static bool VerifyCertificate(string certificate, bool checkDate)
        {
            try
            {
                X509Certificate2 cert = Load(certificate);
                return !checkDate || InDate(cert);
            }
            catch (CryptographicException) { return false; }
            catch (FormatException) { return false; }
        }

        // True when the certificate is within its dates and chains to the root certificate in rootCerFile.
        public static bool VerifyTrustCertificate(string certificate, string rootCerFile)
        {
            try
            {
                X509Certificate2 cert = Load(certificate);
                var root = new X509Certificate2(rootCerFile);
                if (!InDate(cert))
                    return false;
                var chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                chain.ChainPolicy.ExtraStore.Add(root);
                if (!chain.Build(cert))
                    return false;
                var top = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                return top.Thumbprint == root.Thumbprint;
            }
            catch (CryptographicException) { return false; }
            catch (FormatException) { return false; }
        }

        public static byte[] HexToBytes(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return bytes;
        }

        // RSA PKCS#1 v1.5 signature over data, with SHA-1 or SHA-256, checked with the key in cerFile.
        public static bool Verify(byte[] data, byte[] signature, string cerFile)
        {
            using (RSA rsa = new X509Certificate2(cerFile).GetRSAPublicKey())
            {
                return rsa.VerifyData(data, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1)
                    || rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
