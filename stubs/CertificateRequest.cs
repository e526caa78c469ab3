// Stand-in for CertificateRequest and SubjectAlternativeNameBuilder of System.Core (net472+).
// Mono 6.8 has no such types at run time (its own CertificateRequest throws
// PlatformNotSupportedException), so W6100MultiUser.BrowserServer.cs gets these two in their place, with only
// the members it calls. The certificate is built and signed by Mono.Security's
// X509CertificateBuilder and handed back with its private key through a PKCS#12 container, so
// it serves TLS through SslStream. Declared in the framework's namespace, so the declaration in
// source wins over the referenced type (CS0436). Needs a reference to Mono.Security
// (/usr/lib/mono/4.5/Mono.Security.dll, part of Mono).
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Text;
using Mono.Security;
using MonoX509 = Mono.Security.X509;

namespace System.Security.Cryptography.X509Certificates
{
    /// <summary>
    /// A self-signed RSA certificate request: subject, key, hash and extensions.
    /// </summary>
    internal sealed class CertificateRequest
    {
        private readonly string subjectName;
        private readonly RSA key;
        private readonly HashAlgorithmName hashAlgorithm;

        internal CertificateRequest(string subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            if (key == null) throw new ArgumentNullException("key");
            // Mono.Security signs with PKCS#1 v1.5 only.
            if (padding != RSASignaturePadding.Pkcs1) throw new NotSupportedException("Nur PKCS#1-Signaturen werden unterstützt.");
            this.subjectName = subjectName;
            this.key = key;
            this.hashAlgorithm = hashAlgorithm;
            CertificateExtensions = new Collection<X509Extension>();
        }

        internal Collection<X509Extension> CertificateExtensions { get; private set; }

        /// <summary>
        /// Signs the certificate with the request's own key and returns it with that private key.
        /// </summary>
        internal X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
        {
            if (notAfter < notBefore) throw new ArgumentException("Das Ablaufdatum liegt vor dem Beginn.");
            var builder = new MonoX509.X509CertificateBuilder(3);
            // A positive serial of 16 random bytes; both end bytes stay non-zero and below 0x80,
            // whichever byte order the builder writes.
            byte[] serial = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(serial);
            serial[0] = (byte)(0x01 | (serial[0] & 0x7E));
            serial[15] = (byte)(0x01 | (serial[15] & 0x7E));
            builder.SerialNumber = serial;
            builder.IssuerName = subjectName;
            builder.SubjectName = subjectName;
            builder.NotBefore = notBefore.UtcDateTime;
            builder.NotAfter = notAfter.UtcDateTime;
            builder.SubjectPublicKey = key;
            builder.Hash = hashAlgorithm.Name;
            foreach (X509Extension extension in CertificateExtensions)
            {
                var encoded = new ASN1(0x30);
                encoded.Add(ASN1Convert.FromOid(extension.Oid.Value));
                if (extension.Critical) encoded.Add(new ASN1(0x01, new byte[] { 0xFF }));
                encoded.Add(new ASN1(0x04, extension.RawData));
                builder.Extensions.Add(new MonoX509.X509Extension(encoded));
            }
            byte[] certificate = builder.Sign(key);
            var container = new MonoX509.PKCS12();
            container.Password = "";
            container.AddCertificate(new MonoX509.X509Certificate(certificate));
            container.AddPkcs8ShroudedKeyBag(key);
            return new X509Certificate2(container.GetBytes(), "", X509KeyStorageFlags.Exportable);
        }
    }

    /// <summary>
    /// Collects DNS names and IP addresses for a subjectAltName extension (2.5.29.17).
    /// </summary>
    internal sealed class SubjectAlternativeNameBuilder
    {
        private readonly ASN1 names = new ASN1(0x30);

        internal void AddDnsName(string dnsName)
        {
            if (string.IsNullOrEmpty(dnsName)) throw new ArgumentOutOfRangeException("dnsName");
            // dNSName [2] IA5String; names outside ASCII go in their IDN (punycode) form.
            names.Add(new ASN1(0x82, Encoding.ASCII.GetBytes(new IdnMapping().GetAscii(dnsName))));
        }

        internal void AddIpAddress(IPAddress ipAddress)
        {
            if (ipAddress == null) throw new ArgumentNullException("ipAddress");
            // iPAddress [7] OCTET STRING: 4 bytes for IPv4, 16 for IPv6.
            names.Add(new ASN1(0x87, ipAddress.GetAddressBytes()));
        }

        internal X509Extension Build(bool critical = false)
        {
            return new X509Extension("2.5.29.17", names.GetBytes(), critical);
        }
    }
}
