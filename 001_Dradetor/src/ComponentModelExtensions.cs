/*
 * Extension methods that invoke a property-changed handler or an action only when it is non-null,
 * so callers need no null check.
 */
using System;
using System.ComponentModel;

namespace Dradetor
{
	public static class ComponentModelExtensions
	{
		public static void Fire(this PropertyChangedEventHandler handler, object sender, string prop) {
			if (handler != null)
				handler(sender, new PropertyChangedEventArgs(prop));
		}
		public static void Fire(this PropChangedHandler handler, object sender, EProp eprop) {
			if (handler != null)
				handler(sender, eprop);
		}
		public static void Fire(this Action act) {
			if (act != null)
				act();
		}
	}
}
