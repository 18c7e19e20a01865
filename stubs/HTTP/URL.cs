// Stand-in for the HTTP library's URL helper (HTTP.URL): encodes a value for a query string.
using System.Net;

namespace HTTP
{
	public class URL
	{
		public static string Encode(string value)
		{
			return WebUtility.UrlEncode(value);
		}
	}
}
