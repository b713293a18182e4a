/*
 * Checks two checks on downloaded data: Security.ValidateSignature against signatures made by
 * InstallerServer.Sign, and the certificate pinner that CertificatePinner.Initialise installs on
 * ServicePointManager. The pinner test keeps the installed callback, then puts back the
 * process-wide callback and security protocol, so later HTTP requests to the local server aren't
 * pinned. It then calls the kept callback directly on each certificate.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Dawn;
using Dawn.Win32;
using VelviVo.Server;
using Xunit;

namespace VelviVo.Tests
{
    public class SecurityTests
    {
        // DigiCert High Assurance EV Root CA: the root of the first pinned chain (its intermediate isn't to be had here).
        const string PinnedRoot = "MIIDxTCCAq2gAwIBAgIQAqxcJmoLQJuPC3nyrkYldzANBgkqhkiG9w0BAQUFADBsMQswCQYDVQQGEwJVUzEVMBMGA1UEChMMRGlnaUNlcnQgSW5jMRkwFwYDVQQLExB3d3cuZGlnaWNlcnQuY29tMSswKQYDVQQDEyJEaWdpQ2VydCBIaWdoIEFzc3VyYW5jZSBFViBSb290IENBMB4XDTA2MTExMDAwMDAwMFoXDTMxMTExMDAwMDAwMFowbDELMAkGA1UEBhMCVVMxFTATBgNVBAoTDERpZ2lDZXJ0IEluYzEZMBcGA1UECxMQd3d3LmRpZ2ljZXJ0LmNvbTErMCkGA1UEAxMiRGlnaUNlcnQgSGlnaCBBc3N1cmFuY2UgRVYgUm9vdCBDQTCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEBAMbM5XPm+9S75S0tMqbf5YE/yc0lSbZxKsPVlDRnogocsF9ppkCxxLeyj9CYpKlBWTrT3JTWPNt0OKRKzE0lgvdKpVMSOO7zSW1xkX5jtqumX8OkhPhPYlG++MXs2ziS4wblCJEMxChBVfvLWokVfnHoNb9Ncgk9vjo4UFt3MRuNs8ckRZqnrG0AFFoEt7oT61EKmEFBIk5lYYeBQVCmeVyJ3hlKV9Uu5l0cUyx+mM0aBhakaHPQNAQTXKFx01p8VdteZOE3hzBWBOURtCmAEvF5OYiiAhF8J2a3iLd48soKqDirCmTCv2ZdlYTBoSUeh10aUAsgEsxBu24LUTi4S8sCAwEAAaNjMGEwDgYDVR0PAQH/BAQDAgGGMA8GA1UdEwEB/wQFMAMBAf8wHQYDVR0OBBYEFLE+w2kD+L9HAdSYJhoIAu9jZCvDMB8GA1UdIwQYMBaAFLE+w2kD+L9HAdSYJhoIAu9jZCvDMA0GCSqGSIb3DQEBBQUAA4IBAQAcGgaX3NecnzyIZgYIVyHbIUf4KmeqvxgydkAQV8GK83rZEWWONfqe/EW1ntlMMUu4kehDLI6zeM7b41N5cdblIZQB2lWHmiRk9opmzN6cN82oNLFpmyPInngiK3BD41VHMWEZ71jFhS9OMPagMRYjyOfiZRYzy78aG6A9+MpeizGLYAiJLQwGXFK3xPkKmNEVX58Svnw2Yzi9RKR/5CYrCsSXaQ3pjOLAEFe4yHYSkVXySGnYvCoCWw9E1CAx2/S6cCZdkGCevEsXCS+0yx5DaMkHJ8HSXPfqIbloEpw8nL+e/IBcm2PN7EeqJSdnoDfzAIJ9VNep+OkuE6N36B9K";
        // A self-signed certificate made for these tests.
        const string SelfSigned = "MIICDDCCAXWgAwIBAgIUXgm4PxWQlWccpHBxCbGjz6/9mCcwDQYJKoZIhvcNAQELBQAwFzEVMBMGA1UEAwwMdmVsdml2by10ZXN0MCAXDTI2MTIxODEzMDgyMVoYDzIxMjYxMTI0MTMwODIxWjAXMRUwEwYDVQQDDAx2ZWx2aXZvLXRlc3QwgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJAoGBALttACHuPgLA4sjj72+0YjuN5aMQ6XfScpUyl/8Yqdy8DwCTjXgtdJEOaDbaLRKoSHku39Y1Frh+xBzgc+7I/cILL4jpUIl29Qo2/Jt6j0pG/US8PAsCc4dawZcLYyNu5NTVRMyy7Be1s/9RIZ7UVAPfSHeGipH/2hYnEZ6GOBqjAgMBAAGjUzBRMB0GA1UdDgQWBBRvPbvYczbzGb6el/Ms1xt9cgSMoTAfBgNVHSMEGDAWgBRvPbvYczbzGb6el/Ms1xt9cgSMoTAPBgNVHRMBAf8EBTADAQH/MA0GCSqGSIb3DQEBCwUAA4GBAKMsiE/D5RJ/ismu/nY07o5OQocAN0u+DyZ33hDDTf5n6ambHjNIkleoyLx3jUsZhz36UnfF8+JkpNIYWzgdgnuOWx1cHQJWFnY5xTgiN0xsn7fV1/C84K/EgHGHrVoJeTxZw9hqa11WI2dWlDsGG+LUoih7JAmjhzrXCysm9Df3";

        [Fact]
        public void ValidateSignatureAcceptsOnlyTheSignedFile()
        {
            var dir = TestSupport.TempDir();
            var file = Path.Combine(dir, "core.zip");
            var other = Path.Combine(dir, "other.zip");
            File.WriteAllText(file, "package");
            File.WriteAllText(other, "another package");
            // The signature covers only this file's bytes, so the other file, with different
            // contents, must fail against it.
            var signature = InstallerServer.Sign(file);
            try
            {
                Assert.True(Security.ValidateSignature(file, signature));
                Assert.False(Security.ValidateSignature(other, signature));
                // Malformed and null signatures are answered with false rather than an exception.
                Assert.False(Security.ValidateSignature(file, "garbage"));
                Assert.False(Security.ValidateSignature(file, null));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void CertificatePinnerHashesThePublicKeyAsPinnedAndRefusesChainsNotPinned()
        {
            var root = new X509Certificate2(Convert.FromBase64String(PinnedRoot));
            // The expected value is the Base64 SHA-1 of the key as Wincrypt.ExportAsn1PublicKey
            // exports it, which the test name gives as the form pins are hashed in.
            using (var sha1 = SHA1.Create())
                Assert.Equal("gzF+YoVCU9bXeDGQ7JGQVumRueM=", Convert.ToBase64String(sha1.ComputeHash(Wincrypt.ExportAsn1PublicKey(root))));

            // Initialise also changes the process-wide SecurityProtocol, so it is saved first and
            // restored after.
            var protocol = ServicePointManager.SecurityProtocol;
            CertificatePinner.Initialise();
            var callback = ServicePointManager.ServerCertificateValidationCallback;
            // The delegate read above still works after the global callback is cleared.
            ServicePointManager.ServerCertificateValidationCallback = null;
            ServicePointManager.SecurityProtocol = protocol;
            foreach (var cert in new[] { root, new X509Certificate2(Convert.FromBase64String(SelfSigned)) })
            {
                var chain = new X509Chain();
                // Build's return value is ignored; the callback gets whatever chain Build
                // assembles.
                chain.Build(cert);
                // Even with SslPolicyErrors.None both certificates are refused. The pinned root
                // alone is not the whole pinned chain, and the self-signed certificate is not
                // pinned at all.
                Assert.False(callback(null, cert, chain, SslPolicyErrors.None));
            }
        }
    }
}
