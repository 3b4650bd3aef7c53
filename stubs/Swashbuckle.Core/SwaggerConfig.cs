// Stand-in for Swashbuckle.Core's configuration API (Swashbuckle.Application, not served): EnableSwagger serves
// GET swagger/docs/{apiVersion} (a Swagger 2.0 document of the API's actions, with the XML comment summaries), and
// EnableSwaggerUi serves GET swagger/ui/index (a plain page linking to that document).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;

namespace Swashbuckle.Application
{
	public static class HttpConfigurationExtensions
	{
		public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration httpConfig, Action<SwaggerDocsConfig> configure)
		{
			var config = new SwaggerDocsConfig();
			configure?.Invoke(config);
			httpConfig.Routes.MapHttpRoute("swagger_docs", "swagger/docs/{apiVersion}", null, null,
				new SwaggerDocsHandler(httpConfig, config));
			return new SwaggerEnabledConfiguration(httpConfig, config);
		}
	}

	public class SwaggerDocsConfig
	{
		internal string Version = "v1";
		internal string Title = "API";
		internal BasicAuthSchemeBuilder BasicAuthScheme;
		internal readonly List<string> XmlCommentsPaths = new List<string>();

		public InfoBuilder SingleApiVersion(string version, string title)
		{
			Version = version;
			Title = title;
			return new InfoBuilder();
		}

		public BasicAuthSchemeBuilder BasicAuth(string name)
		{
			BasicAuthScheme = new BasicAuthSchemeBuilder(name);
			return BasicAuthScheme;
		}

		public void IncludeXmlComments(string filePath)
		{
			XmlCommentsPaths.Add(filePath);
		}
	}

	public class InfoBuilder
	{
	}

	public class BasicAuthSchemeBuilder
	{
		internal readonly string Name;
		internal string DescriptionText;

		internal BasicAuthSchemeBuilder(string name)
		{
			Name = name;
		}

		public BasicAuthSchemeBuilder Description(string description)
		{
			DescriptionText = description;
			return this;
		}
	}

	public class SwaggerEnabledConfiguration
	{
		private readonly HttpConfiguration mHttpConfig;
		private readonly SwaggerDocsConfig mConfig;

		internal SwaggerEnabledConfiguration(HttpConfiguration httpConfig, SwaggerDocsConfig config)
		{
			mHttpConfig = httpConfig;
			mConfig = config;
		}

		public void EnableSwaggerUi()
		{
			mHttpConfig.Routes.MapHttpRoute("swagger_ui", "swagger/ui/index", null, null, new SwaggerUiHandler(mConfig));
		}
	}

	internal class SwaggerDocsHandler : HttpMessageHandler
	{
		private readonly HttpConfiguration mHttpConfig;
		private readonly SwaggerDocsConfig mConfig;

		public SwaggerDocsHandler(HttpConfiguration httpConfig, SwaggerDocsConfig config)
		{
			mHttpConfig = httpConfig;
			mConfig = config;
		}

		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			var apiVersion = request.GetRouteData()?.Values["apiVersion"] as string;
			if (apiVersion != mConfig.Version)
			{
				return Task.FromResult(request.CreateErrorResponse(HttpStatusCode.NotFound, $"Unknown API version {apiVersion}"));
			}
			// The XML comments are read on each request, like the original reads them when the document is built.
			var comments = mConfig.XmlCommentsPaths.Select(path => new XPathDocument(path).CreateNavigator()).ToList();

			var paths = new JObject();
			foreach (var description in mHttpConfig.Services.GetApiExplorer().ApiDescriptions)
			{
				var path = "/" + description.RelativePath.Split('?')[0];
				var pathItem = paths[path] as JObject ?? new JObject();
				paths[path] = pathItem;
				var operation = new JObject
				{
					["tags"] = new JArray(description.ActionDescriptor.ControllerDescriptor.ControllerName),
					["operationId"] = description.ActionDescriptor.ControllerDescriptor.ControllerName + "_" + description.ActionDescriptor.ActionName,
					["consumes"] = new JArray("application/json"),
					["produces"] = new JArray("application/json"),
					["parameters"] = new JArray(description.ParameterDescriptions.Select(p => new JObject
					{
						["name"] = p.Name,
						["in"] = p.Source == ApiParameterSource.FromBody ? "body" : "query",
						["required"] = !p.ParameterDescriptor.IsOptional,
					})),
					["responses"] = new JObject { ["default"] = new JObject { ["description"] = "" } },
				};
				var summary = Summary(comments, description);
				if (summary != null)
				{
					operation["summary"] = summary;
				}
				if (mConfig.BasicAuthScheme != null)
				{
					operation["security"] = new JArray(new JObject { [mConfig.BasicAuthScheme.Name] = new JArray() });
				}
				pathItem[description.HttpMethod.Method.ToLowerInvariant()] = operation;
			}

			var document = new JObject
			{
				["swagger"] = "2.0",
				["info"] = new JObject { ["version"] = mConfig.Version, ["title"] = mConfig.Title },
				["host"] = request.RequestUri.Authority,
				["schemes"] = new JArray(request.RequestUri.Scheme),
				["paths"] = paths,
			};
			if (mConfig.BasicAuthScheme != null)
			{
				document["securityDefinitions"] = new JObject
				{
					[mConfig.BasicAuthScheme.Name] = new JObject { ["type"] = "basic", ["description"] = mConfig.BasicAuthScheme.DescriptionText }
				};
			}
			var response = new HttpResponseMessage(HttpStatusCode.OK)
			{
				Content = new StringContent(document.ToString(), Encoding.UTF8, "application/json")
			};
			return Task.FromResult(response);
		}

		private static string Summary(List<XPathNavigator> comments, ApiDescription description)
		{
			var reflected = description.ActionDescriptor as System.Web.Http.Controllers.ReflectedHttpActionDescriptor;
			if (reflected == null)
			{
				return null;
			}
			var method = reflected.MethodInfo;
			var parameters = method.GetParameters();
			var memberName = $"M:{method.DeclaringType.FullName}.{method.Name}" +
				(parameters.Length > 0 ? "(" + string.Join(",", parameters.Select(p => p.ParameterType.FullName)) + ")" : "");
			foreach (var navigator in comments)
			{
				var node = navigator.SelectSingleNode($"/doc/members/member[@name='{memberName}']/summary");
				if (node != null)
				{
					return node.Value.Trim();
				}
			}
			return null;
		}
	}

	internal class SwaggerUiHandler : HttpMessageHandler
	{
		private readonly SwaggerDocsConfig mConfig;

		public SwaggerUiHandler(SwaggerDocsConfig config)
		{
			mConfig = config;
		}

		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			var html = $"<!DOCTYPE html><html><head><title>{WebUtility.HtmlEncode(mConfig.Title)}</title></head><body>" +
				$"<h1>{WebUtility.HtmlEncode(mConfig.Title)}</h1><p><a href=\"../docs/{mConfig.Version}\">swagger/docs/{mConfig.Version}</a></p></body></html>";
			var response = new HttpResponseMessage(HttpStatusCode.OK)
			{
				Content = new StringContent(html, Encoding.UTF8, "text/html")
			};
			return Task.FromResult(response);
		}
	}
}
