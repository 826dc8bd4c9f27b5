/*
 * Is a WebClient that marks every request to pre-authenticate and installs itself as the
 * certificate policy before each request. It accepts a server certificate only when no certificate
 * problem is reported.
 */
using System;
using System.Net;

namespace Wellenor.Common
{
	public class DtbWebClient : WebClient, ICertificatePolicy
	{
		protected override WebRequest GetWebRequest(Uri uri)
		{
			// set security
			ServicePointManager.CertificatePolicy = this;

			// create request
			WebRequest request = base.GetWebRequest(uri);
			// Always send authentication
			request.PreAuthenticate = true;

			// ServicePointManager.CertificatePolicy is process-wide, so this check applies to
			// every request in the process after the first one made here.
			return request;
		}
		public bool CheckValidationResult(ServicePoint srvPoint, System.Security.Cryptography.X509Certificates.X509Certificate certificate, WebRequest request, int certificateProblem)
		{ 
			return certificateProblem == 0;
		}
	}
}
