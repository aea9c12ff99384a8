/*
 * Accepts a server certificate for web requests only when the reported problem code is zero,
 * rejecting any other.
 */
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

internal class CertificateOKFine : ICertificatePolicy
{
    public bool CheckValidationResult(ServicePoint srvPoint, X509Certificate certificate, WebRequest request, int certificateProblem)
    {
        return certificateProblem == 0;
    }
}
