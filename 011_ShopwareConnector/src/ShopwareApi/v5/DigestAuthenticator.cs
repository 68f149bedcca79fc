/*
 * RestSharp authenticator that sets the stored user and password as a NetworkCredential on each
 * request it is asked to authenticate, leaving the challenge exchange to the underlying HTTP
 * stack.
 */
using RestSharp;
using RestSharp.Authenticators;
using System.Net;

namespace ShopwareConnector.ShopwareApi.v5
{
	public class DigestAuthenticator : IAuthenticator
	{
		private readonly string user;
		private readonly string pass;

		public DigestAuthenticator(string user, string pass)
		{
			this.user = user;
			this.pass = pass;
		}

		public void Authenticate(IRestClient client, IRestRequest request)
		{
			request.Credentials = new NetworkCredential(user, pass);
		}
	}
}
