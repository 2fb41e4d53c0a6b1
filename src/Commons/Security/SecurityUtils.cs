/*
 * Checks a file's Authenticode signer certificate against an expected fingerprint.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    public static class SecurityUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SecurityUtils));

        // True only when the Authenticode signer's certificate has the given base64 SHA-512 fingerprint.
        public static bool VerifyFileSignature(FileInfo file, string fingerprint)
        {
            try
            {
                // This throws for an unsigned or unreadable file, and the catch turns that into a
                // logged false.
                X509Certificate signer = X509Certificate.CreateFromSignedFile(file.FullName);
                using (var sha = SHA512.Create())
                {
                    // The hash covers the certificate's raw encoded bytes and the comparison is
                    // exact, so the fingerprint must match the base64 text character for
                    // character.
                    return Convert.ToBase64String(sha.ComputeHash(signer.GetRawCertData())) == fingerprint;
                }
            }
            catch (Exception e)
            {
                LOG.WarnFormat("No valid signature on {0}: {1}", file.FullName, e.Message);
                return false;
            }
        }
    }
}
