// Stand-in for Microsoft.AspNet.WebApi.Owin (not served here): puts an ASP.NET Web API HttpServer into the pipeline.
using System.Web.Http;

namespace Owin
{
	public static class WebApiAppBuilderExtensions
	{
		public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
		{
			return builder.Use(new HttpServer(configuration));
		}
	}
}
