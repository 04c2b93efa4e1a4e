/*
 * Builds an RSA key pair and an X.509 certificate for it, wrapped in a KeyStore.PrivateKeyEntry.
 * With no ca, the result is a self-signed CA certificate whose chain holds only itself. With a ca,
 * the certificate is signed by ca.Certificate, and its chain is the new certificate followed by
 * ca.Chain. A root made here can therefore be passed back in as ca to issue leaf entries.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LandeRen.Foundation.Security.DataProtect;

namespace LandeRen.Foundation.Crypto.JWT {
    public class RSAKeyPairGenerator {
        private readonly IDataProtection dp;

        public RSAKeyPairGenerator(IDataProtection dp) {
            this.dp = dp;
        }

        public KeyStore.PrivateKeyEntry GenerateRSA(int keySize, string cn, string ou, KeyStore.PrivateKeyEntry ca) {
            var subject = new X500DistinguishedName($"cn={cn},ou={ou}");
            using (var rsa = RSA.Create(keySize)) {
                var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // This random serial is used only by the CA-signed branch; CreateSelfSigned picks
                // its own serial.
                var serial = new byte[8];
                using (var provider = new RNGCryptoServiceProvider())
                    provider.GetBytes(serial);

                // Backdating by 900 seconds (15 minutes) keeps the certificate valid for checkers
                // whose clocks run slightly behind.
                var notBefore = DateTimeOffset.UtcNow.AddSeconds(-900);
                var notAfter = DateTimeOffset.UtcNow.AddYears(5);

                var pke = new KeyStore.PrivateKeyEntry(dp);
                if (ca != null) {
                    var kuExtension =
                        new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.NonRepudiation,
                            true);
                    request.CertificateExtensions.Add(kuExtension);

                    var skidExtension = new X509SubjectKeyIdentifierExtension(request.PublicKey, false);
                    request.CertificateExtensions.Add(skidExtension);

                    // CertificateRequest.Create needs ca.Certificate to carry a private key. It
                    // throws if the validity window falls outside the issuer's.
                    var certificate = request.Create(ca.Certificate, notBefore, notAfter, serial).CopyWithPrivateKey(rsa);

                    pke.Certificate = certificate;

                    // The chain is ordered leaf first, then the issuer's own chain.
                    var chainCollection = new X509Certificate2Collection(certificate);
                    chainCollection.AddRange(ca.Chain);
                    // Only the private exponent D is stored as Key; the full key stays on the
                    // certificate through CopyWithPrivateKey.
                    pke.Key = rsa.ExportParameters(true).D;
                    pke.Chain = new X509Certificate2[chainCollection.Count];

                    for (int i = 0; i < chainCollection.Count; i++)
                        pke.Chain[i] = chainCollection[i];
                }
                else {
                    // A root gets six years against five for a leaf. A leaf issued during the
                    // root's first year therefore still ends before the root does.
                    notAfter = notAfter.AddYears(1);

                    // This is a critical CA constraint with no path-length limit.
                    var bcExtension = new X509BasicConstraintsExtension(true, false, 0, true);
                    
                    request.CertificateExtensions.Add(bcExtension);

                    var skidExtension = new X509SubjectKeyIdentifierExtension(request.PublicKey, false);
                    request.CertificateExtensions.Add(skidExtension);

                    var certificate = request.CreateSelfSigned(notBefore, notAfter);

                    pke.Key = rsa.ExportParameters(true).D;
                    pke.Certificate = certificate;
                    pke.Chain = new X509Certificate2[] { certificate };

                }
                return pke;
            }
        }
    }
}
