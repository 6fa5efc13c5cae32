/*
 * Holds one proxy setting that every later request shares: Proxy replaces it and CreateRequest
 * applies it to each new request.
 */
using System.Net;

namespace Reflector
{
	internal class Web
	{
		private static IWebProxy webProxy = WebRequest.DefaultWebProxy;

		public static void Proxy(string proxy, string proxyAddress, string proxyUser, string proxyPassword)
		{
			// Any mode other than "None" or "Custom" keeps the current proxy, which starts as the
			// system default.
			switch (proxy)
			{
				case "None":
					webProxy = null;
					break;

				case "Custom":
					webProxy = new WebProxy(proxyAddress);
					// Without a user name, the custom proxy gets no credentials.
					if ((proxyUser != null) && (proxyUser.Length != 0))
					{
						webProxy.Credentials = new NetworkCredential(proxyUser, proxyPassword);
					}
					break;
			}
		}

		public static WebRequest CreateRequest(string url)
		{
			WebRequest webRequest = WebRequest.Create(url);
			webRequest.Proxy = webProxy;
			return webRequest;
		}
	}
}
