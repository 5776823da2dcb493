/*
 * The static constructor installs a process-wide ServicePointManager certificate validation
 * callback; it runs on first use of the class, e.g. a call to Initialize. Initialize only switches
 * logging to CertificateCallback.log, which is appended in the current working directory. The
 * callback accepts certificates with no policy errors. With chain errors alone, it accepts when
 * every chain status is NoError, or is UntrustedRoot on a certificate whose subject equals its
 * issuer. Every other case is rejected.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Galvitia.Service.Helper
{
    static class CertificateCallbackHandler
    {
        private static bool LogActive = false;
        static CertificateCallbackHandler()
        {
            // This replaces any callback set earlier for all connections that use
            // ServicePointManager in this process.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallBack;
        }
        public static void Initialize(bool certificateLog = false)
        {
            LogActive = certificateLog;
        }

        private static void WriteLog(string text)
        {
            // Each entry carries only an HH:mm:ss timestamp and ends with "\n".
            System.IO.File.AppendAllText(
                "CertificateCallback.log",
                string.Format("[{0:HH:mm:ss}] {1}\n", DateTime.Now, text)
            );
        }

        /// <summary>
        /// sslPolicyErrors is compared with ==, so a combination such as chain errors plus a name
        /// mismatch falls to the final else and is rejected. Example: a self-signed certificate
        /// with only UntrustedRoot passes; the same certificate also marked NotTimeValid fails.
        /// </summary>
        private static bool CertificateValidationCallBack(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            if(LogActive)
            {
                WriteLog("SSL policy error: " + sslPolicyErrors);
                WriteLog("Subject: " + certificate?.Subject);
                WriteLog("Issuer: " + certificate?.Issuer);
            }
            bool isValid;
            // If the certificate is a valid, signed certificate, return true.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                isValid = true;
            }
            // If there are errors in the certificate chain, look at each error to determine the cause.
            else if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
            {
                // A missing chain is rejected; an empty ChainStatus array leaves isValid true.
                if (chain != null && chain.ChainStatus != null)
                {
                    isValid = true;
                    foreach (var status in chain.ChainStatus)
                    {
                        if(LogActive)
                        {
                            WriteLog("Chain status: " + status.Status);
                        }
                        // Code signing certificates can be self-signed, and are sometimes expired.
                        if ((certificate.Subject == certificate.Issuer &&
                             status.Status == X509ChainStatusFlags.UntrustedRoot))
                        {
                            continue;
                        }

                        if (status.Status != X509ChainStatusFlags.NoError)
                        {
                            //For Self-Signed certs or expired certs
                            isValid = false;
                        }
                    }
                }
                else
                {
                    isValid = false;
                }
            }
            else
            {
                isValid = false;
            }

            if(LogActive)
            {
                WriteLog("Valid: " + isValid);
            }
            return isValid;
        }
    }
}
