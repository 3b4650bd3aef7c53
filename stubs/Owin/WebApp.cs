// Stand-in for Microsoft.Owin.Hosting's WebApp (Katana self-host, not served here). It listens with
// System.Net.HttpListener on the given URL and hands every request to the HttpMessageHandler that the startup put into
// the pipeline (an ASP.NET Web API HttpServer), then writes the answer back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Hosting
{
	public static class WebApp
	{
		public static IDisposable Start(string url, Action<IAppBuilder> startup)
		{
			var builder = new ListenerAppBuilder();
			startup(builder);
			if (builder.Handler == null)
			{
				throw new InvalidOperationException("The startup put no request handler into the pipeline.");
			}
			return new ListenerServer(url, builder.Handler);
		}

		private sealed class ListenerAppBuilder : IAppBuilder
		{
			public HttpMessageHandler Handler { get; private set; }

			public IAppBuilder Use(object middleware, params object[] args)
			{
				var handler = middleware as HttpMessageHandler;
				if (handler == null)
				{
					throw new NotSupportedException("Only HttpMessageHandler middleware is supported: " + middleware);
				}
				Handler = handler;
				return this;
			}
		}

		private sealed class ListenerServer : IDisposable
		{
			private readonly HttpListener mListener = new HttpListener();
			private readonly HttpMessageInvoker mInvoker;
			private readonly CancellationTokenSource mCancel = new CancellationTokenSource();

			public ListenerServer(string url, HttpMessageHandler handler)
			{
				mInvoker = new HttpMessageInvoker(handler, true);
				mListener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
				mListener.Start();
				Task.Run(AcceptLoop);
			}

			private async Task AcceptLoop()
			{
				while (mListener.IsListening)
				{
					HttpListenerContext context;
					try
					{
						context = await mListener.GetContextAsync().ConfigureAwait(false);
					}
					catch (Exception)
					{
						// The listener was stopped.
						return;
					}
					var _ = Task.Run(() => Serve(context));
				}
			}

			private async Task Serve(HttpListenerContext context)
			{
				try
				{
					using (var request = ToRequestMessage(context.Request))
					using (var response = await mInvoker.SendAsync(request, mCancel.Token).ConfigureAwait(false))
					{
						await WriteResponse(response, context.Response).ConfigureAwait(false);
					}
				}
				catch (Exception)
				{
					try
					{
						context.Response.StatusCode = 500;
					}
					catch (Exception)
					{
					}
				}
				finally
				{
					try
					{
						context.Response.Close();
					}
					catch (Exception)
					{
					}
				}
			}

			private static HttpRequestMessage ToRequestMessage(HttpListenerRequest listenerRequest)
			{
				var request = new HttpRequestMessage(new HttpMethod(listenerRequest.HttpMethod), listenerRequest.Url);
				var body = new MemoryStream();
				if (listenerRequest.HasEntityBody)
				{
					listenerRequest.InputStream.CopyTo(body);
					body.Position = 0;
				}
				request.Content = new StreamContent(body);
				foreach (string name in listenerRequest.Headers.AllKeys)
				{
					var values = listenerRequest.Headers.GetValues(name);
					if (!request.Headers.TryAddWithoutValidation(name, values))
					{
						request.Content.Headers.TryAddWithoutValidation(name, values);
					}
				}
				return request;
			}

			private static async Task WriteResponse(HttpResponseMessage response, HttpListenerResponse listenerResponse)
			{
				listenerResponse.StatusCode = (int)response.StatusCode;
				listenerResponse.StatusDescription = response.ReasonPhrase ?? string.Empty;
				IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers = response.Headers;
				if (response.Content != null)
				{
					headers = headers.Concat(response.Content.Headers);
				}
				foreach (var header in headers)
				{
					if (string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase) ||
						string.Equals(header.Key, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}
					foreach (var value in header.Value)
					{
						listenerResponse.Headers.Add(header.Key, value);
					}
				}
				if (response.Content != null)
				{
					var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
					listenerResponse.ContentLength64 = bytes.Length;
					await listenerResponse.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
				}
				else
				{
					listenerResponse.ContentLength64 = 0;
				}
			}

			public void Dispose()
			{
				mCancel.Cancel();
				try
				{
					mListener.Stop();
					mListener.Close();
				}
				catch (ObjectDisposedException)
				{
				}
				mInvoker.Dispose();
			}
		}
	}
}
