// Stand-in for System.Net.ICertificatePolicy, which .NET no longer has: the interface that src/CertificateOKFine.cs implements.
using System.Security.Cryptography.X509Certificates;

namespace System.Net
{
	public partial interface ICertificatePolicy
	{
		bool CheckValidationResult(ServicePoint srvPoint, X509Certificate certificate, WebRequest request, int certificateProblem);
	}
}
