/*
 * Adds a process-wide TLS certificate callback that accepts a server only when validation reported
 * no errors. Each call appends another handler, and a multicast callback returns its last
 * handler's result.
 */
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Jallevex.ExtendPort.Data.BankTransfer
{
    /// <summary>
    /// 功能类
    /// </summary>
    public static class Util
    {
        public static void SetCertificatePolicy()
        {
            ServicePointManager.ServerCertificateValidationCallback += RemoteCertificateValidate;
        }
        private static bool RemoteCertificateValidate(object sender,X509Certificate cert,X509Chain chain,SslPolicyErrors error)
        {
            return error == SslPolicyErrors.None;
        }
    }
}
