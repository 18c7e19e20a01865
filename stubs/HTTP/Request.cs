// Stand-in for the HTTP library's request (HTTP.Request): a small working replacement that hands
// the request to .NET's HttpClient on a background task. The caller polls isDone each frame, then
// reads exception (the request failed: unreachable host, refused, timed out) or response.
using System;
using System.Collections.Specialized;
using System.Net.Http;
using System.Text;

namespace HTTP
{
	public class Request
	{
		private static readonly HttpClient s_client = CreateClient();

		private readonly string m_method;
		private readonly string m_uri;
		private volatile bool m_isDone;
		private Exception m_exception;
		private Response m_response;

		/// <summary>Header name to value; Set replaces.</summary>
		public NameValueCollection headers = new NameValueCollection();

		/// <summary>No cache is kept: every request goes to the server.</summary>
		public bool useCache = true;

		public Request(string method, string uri)
		{
			m_method = method;
			m_uri = uri;
		}

		/// <summary>The body sent with the request (UTF-8), or null for none.</summary>
		public string Text { get; set; }

		public bool isDone
		{
			get { return m_isDone; }
		}

		/// <summary>Why the request failed, once done; null when a response arrived.</summary>
		public Exception exception
		{
			get { return m_isDone ? m_exception : null; }
		}

		/// <summary>The server's answer, once done; null when the request failed.</summary>
		public Response response
		{
			get { return m_isDone ? m_response : null; }
		}

		public void Send()
		{
			m_isDone = false;
			m_exception = null;
			m_response = null;
			HttpRequestMessage message;
			try
			{
				message = new HttpRequestMessage(new HttpMethod(m_method), m_uri);
				if (Text != null)
				{
					string type = headers["Content-Type"] ?? "application/x-www-form-urlencoded";
					message.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(Text));
					message.Content.Headers.TryAddWithoutValidation("Content-Type", type);
				}
				foreach (string name in headers.AllKeys)
				{
					if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
						continue;
					if (!message.Headers.TryAddWithoutValidation(name, headers[name]) && message.Content != null)
						message.Content.Headers.TryAddWithoutValidation(name, headers[name]);
				}
			}
			catch (Exception e)
			{
				m_exception = e;
				m_isDone = true;
				return;
			}
			Run(message);
		}

		private async void Run(HttpRequestMessage message)
		{
			try
			{
				using (HttpResponseMessage answer = await s_client.SendAsync(message).ConfigureAwait(false))
				{
					byte[] body = await answer.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
					m_response = new Response((int)answer.StatusCode, body);
				}
			}
			catch (Exception e)
			{
				m_exception = e;
			}
			finally
			{
				message.Dispose();
				m_isDone = true;
			}
		}

		private static HttpClient CreateClient()
		{
			HttpClient client = new HttpClient();
			client.Timeout = TimeSpan.FromSeconds(30);
			return client;
		}
	}
}
