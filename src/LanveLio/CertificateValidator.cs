/*
 * Validates the server's TLS certificate against a pinned certificate hash. A connection with no
 * policy errors passes at once; otherwise the chain must match the pin and carry no serious
 * status. The validator is exposed as a static callback that stays null until Initialize runs.
 */
using System;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace LanveLio
{
    internal class CertificateValidator
    {
        /// <summary>
        /// Compared byte for byte with X509Certificate.GetCertHash, which returns the certificate's
        /// SHA-1 hash.
        /// </summary>
        private static byte[] m_CertHash = new byte[] {
            0xA8, 0x98, 0x5D, 0x3A, 0x65, 0xE5, 0xE5, 0xC4, 0xB2, 0xD7,
            0xD6, 0x6D, 0x40, 0xC6, 0xDD, 0x2F, 0xB1, 0x9C, 0x54, 0x36
        };

        /// <summary>
        /// Set on each request of HttpClient, so other TLS connections in the game keep their own checks.
        /// </summary>
        public static RemoteCertificateValidationCallback callback { get; private set; }

        public static void Initialize()
        {
            callback = Validate;
        }

        private static bool Validate(object sender, X509Certificate baseCert, X509Chain chain, SslPolicyErrors errors)
        {
            // All certificates valid
            if (errors == SslPolicyErrors.None)
            {
            	return true;
            }

			var statusInfo = new StringBuilder();
			var certValid = false;
			var chainInsecure = false;
            foreach (var element in chain.ChainElements)
            {
                var cert = element.Certificate;
                // Each element overwrites certValid, so only the last element of the chain decides
                // whether the pin matched.
                certValid = m_CertHash.SequenceEqual(cert.GetCertHash());
                foreach (var status in element.ChainElementStatus)
                {
					if (Log.debugEnabled)
					{
                    	Log.Debug("{0} ({1}): {2}", cert.GetNameInfo(X509NameType.SimpleName, false), cert.GetCertHashString(), status.StatusInformation);
					}
                    statusInfo.Append(status.StatusInformation + " ");
                    // If any status flags are set other than RevocationStatusUnknown,
                    // OfflineRevocation or UntrustedRoot then the chain is insecure.
                    if (status.Status != X509ChainStatusFlags.RevocationStatusUnknown &&
                        status.Status != X509ChainStatusFlags.OfflineRevocation &&
                        status.Status != X509ChainStatusFlags.UntrustedRoot)
                    {
                        chainInsecure = true;
                    }
                }
            }

			var nameMismatch = (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0;
			// Success needs three things: no insecure status, no name mismatch and a matching pin.
			// A chain whose only problem is UntrustedRoot passes when its last element matches.
			var success = chainInsecure || nameMismatch ? false : certValid;
			var resultString = string.Format("SSL certificate validation {0}: {1} [ {2}] {3}", success ? "succeeded" : "failed", errors, statusInfo, certValid);
			if (success)
			{
				Log.Debug(resultString);
			}
			else
			{
				Log.Error(resultString);
			}
            return success;
        }
    }
}
