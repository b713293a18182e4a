/*
 * Pins HTTPS server certificates and signing certificates of executable files to fixed lists of
 * public-key hashes. Initialise installs the server validation callback for the whole process and
 * limits the protocol to TLS 1.2. Each handshake then rejects any platform policy error before the
 * chain is compared. Both paths hash the ASN.1 public key of every chain element with SHA-1, order
 * the hashes from the root down, and accept the chain when it begins with one of the trusted
 * lists.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Daybreak.Core;
using Dawn.Win32;

namespace Dawn
{
	public class CertificatePinner
	{
		/// <summary>
		/// Each inner array is one trusted chain prefix, ordered from the root downward and written
		/// in the "sha1/&lt;base64&gt;" form that ComputeCertificateHash produces.
		/// </summary>
		private static readonly String[][] TrustedSslCertificateChains =
		{
			new []
			{
				"sha1/gzF+YoVCU9bXeDGQ7JGQVumRueM=",
				"sha1/3lKvjNsfmrn+WmfDhvr2iVh/yRs=",
			},
			new []
			{
				"sha1/1ww8E0AYsR2oX5lndk2hwp2Uosk=",
			},
			new []
			{
				"sha1/MKTmT952ivztWpCEKDBGeSwpFXA=",
				"sha1/4hWDB5AgSukEjv9gSHiPDTjSHgM=",
			},
		};

		private static readonly String[][] TrustedCodeCertificateChains =
		{
			new []
			{
				"sha1/aDMOYTWFIVkpg6PI0tLhQG56s8E=",
				"sha1/l1Lo1CjFiAJWwPEKd7BZuRiSQrg=",
				"sha1/ohY563ozPxmTzp20Os/Mn09covI=",
			},
		};

		/// <summary>
		/// Must run before any HTTPS request, because the callback replaces validation for every
		/// ServicePointManager connection in the process.
		/// </summary>
		public static void Initialise()
		{
			ServicePointManager.ServerCertificateValidationCallback = ServerCertificateValidationCallback;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
		}

		private static String ComputeCertificateHash(X509Certificate2 cert)
		{
			try
			{
				using (var sha1 = SHA1.Create())
				{
					var publicKey = Wincrypt.ExportAsn1PublicKey(cert);
					var publicKeyHashBase64 = Convert.ToBase64String(sha1.ComputeHash(publicKey));

					return String.Format("sha1/{0}", publicKeyHashBase64);
				}
			}
			catch (Exception e)
			{
				Lumberjack.Log(Lumberjack.Severity.Error, String.Format("Exception hashing certificate:{0}{1}", Environment.NewLine, e));
				// A null entry never equals a trusted string, so a certificate that cannot be
				// hashed fails any prefix that covers it.
				return null;
			}
		}

		private static bool ValidateCertificateChain(X509Chain chain, String[][] trustedChains)
		{
			var hashChain = chain.ChainElements.Cast<X509ChainElement>().Select(elt => ComputeCertificateHash(elt.Certificate))
				.Reverse().ToList();

			foreach (var trustedChain in trustedChains)
			{
				if ((hashChain.Count >= trustedChain.Length) && hashChain.Take(trustedChain.Length).SequenceEqual(trustedChain))
				{
					return true;
				}
			}

			Lumberjack.Log(Lumberjack.Severity.Warning, String.Format("Couldn't validate certificate chain: {0}", String.Join(" <- ", hashChain)));
			Lumberjack.Log(Lumberjack.Severity.Debug, String.Format("Full chain details:{0}{1}", Environment.NewLine, chain.PrettyPrint()));
			return false;
		}

		private static bool ServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			if (sslPolicyErrors != SslPolicyErrors.None)
			{
				Lumberjack.Log(Lumberjack.Severity.Warning, String.Format("Rejecting SSL certificate due to policy error:  {0}.", sslPolicyErrors));
				return false;
			}

			var result = false;
			try
			{
				result = ValidateCertificateChain(chain, TrustedSslCertificateChains);
			}
			catch (Exception e)
			{
				Lumberjack.Log(Lumberjack.Severity.Error, String.Format("Exception validating SSL certificate!{0}{1}", Environment.NewLine, e));
				result = false;
			}

			if (result == false)
			{
				Lumberjack.Log(Lumberjack.Severity.Warning, "SSL certificate failed validation!");
			}

			return result;
		}

		public static bool ValidateCodeSignature(String path)
		{
			try
			{
				if (!Wincrypt.VerifyFileSignature(path))
				{
					Lumberjack.Log(Lumberjack.Severity.Error, "WinVerifyTrust() failed.");
					return false;
				}

				var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
				var chain = new X509Chain();

				if (!chain.Build(cert))
				{
					Lumberjack.Log(Lumberjack.Severity.Error, "X509Chain.Build() failed.");
					return false;
				}

				return ValidateCertificateChain(chain, TrustedCodeCertificateChains);
			}
			catch (Exception e)
			{
				Lumberjack.Log(Lumberjack.Severity.Error, String.Format("Exception validating code signature:{0}{1}", Environment.NewLine, e));
			}

			return false;
		}
	}
}
