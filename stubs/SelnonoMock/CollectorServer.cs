// Stands in for the cloud analytics collector (the "messages_bulk" upload endpoint). It listens on a URL of this
// machine, takes POSTed JSON arrays of analytics messages with Basic credentials, appends each message as one JSON
// line to messages.jsonl in its store folder and answers 201. A body that is not an array of objects answers 400.
// A fixed answer status (e.g. 410 Gone, the collector's "stop sending" signal) can be set instead.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelnonoMock
{
	public sealed class CollectorServer : IDisposable
	{
		private readonly HttpListener mListener = new HttpListener();
		private readonly object mFileLock = new object();

		public CollectorServer(string url, string storeDirectory, int? fixedStatus = null)
		{
			StoreFile = Path.Combine(storeDirectory, "messages.jsonl");
			FixedStatus = fixedStatus;
			Directory.CreateDirectory(storeDirectory);
			mListener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
			mListener.Start();
			Task.Run(AcceptLoop);
		}

		public string StoreFile { get; }
		public int? FixedStatus { get; set; }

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
					return;
				}
				try
				{
					Serve(context);
				}
				catch (Exception exception)
				{
					Console.Error.WriteLine(exception);
					context.Response.StatusCode = 500;
				}
				finally
				{
					context.Response.Close();
				}
			}
		}

		private void Serve(HttpListenerContext context)
		{
			var request = context.Request;
			string body;
			using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
			{
				body = reader.ReadToEnd();
			}
			Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath} ({body.Length} bytes)");

			if (request.HttpMethod != "POST")
			{
				Answer(context.Response, 405, "Only POST is taken.");
				return;
			}
			var authorization = request.Headers["Authorization"];
			if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.Ordinal))
			{
				context.Response.AddHeader("WWW-Authenticate", "Basic");
				Answer(context.Response, 401, "Basic credentials required.");
				return;
			}
			if (FixedStatus.HasValue)
			{
				Answer(context.Response, FixedStatus.Value, "Fixed answer.");
				return;
			}

			JArray messages;
			try
			{
				messages = JArray.Parse(body);
			}
			catch (JsonException)
			{
				Answer(context.Response, 400, "The body is not a JSON array.");
				return;
			}
			if (messages.Any(message => message.Type != JTokenType.Object))
			{
				Answer(context.Response, 400, "Every message must be a JSON object.");
				return;
			}

			lock (mFileLock)
			{
				File.AppendAllLines(StoreFile, messages.Select(message => message.ToString(Formatting.None)));
			}
			Answer(context.Response, 201, $"{messages.Count} messages stored.");
		}

		private static void Answer(HttpListenerResponse response, int status, string text)
		{
			response.StatusCode = status;
			response.ContentType = "application/json";
			var bytes = Encoding.UTF8.GetBytes(new JObject { ["message"] = text }.ToString(Formatting.None));
			response.ContentLength64 = bytes.Length;
			response.OutputStream.Write(bytes, 0, bytes.Length);
		}

		public void Dispose()
		{
			try
			{
				mListener.Stop();
				mListener.Close();
			}
			catch (ObjectDisposedException)
			{
			}
		}
	}
}
