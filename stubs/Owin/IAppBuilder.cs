// Stand-in for the OWIN application builder interface (package Owin, not served here).
using System;

namespace Owin
{
	public interface IAppBuilder
	{
		IAppBuilder Use(object middleware, params object[] args);
	}
}
