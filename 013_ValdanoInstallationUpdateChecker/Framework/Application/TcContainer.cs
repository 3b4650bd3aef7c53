using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Valdano.Installation.Application
{
	/// <summary>
	/// The object container of the installation host: services are bound to implementations
	/// (optionally as singletons) and objects are made through their largest constructor whose
	/// parameters can all be supplied - from the arguments passed in (matched by type), from the
	/// bindings, or as Lazy&lt;T&gt; of a binding.
	/// </summary>
	public class TcContainer
	{
		private readonly Dictionary<Type, Func<object[], object>> bindings = new Dictionary<Type, Func<object[], object>>();

		public TcContainer()
		{
			BindInstance(this);
		}

		public TcContainer Bind<TService, TImplementation>(bool singleton = false) where TImplementation : TService
		{
			return Bind(typeof(TService), typeof(TImplementation), singleton);
		}

		public TcContainer Bind(Type service, Type implementation, bool singleton = false)
		{
			if (singleton)
			{
				object instance = null;
				bindings[service] = args => instance ?? (instance = Create(implementation, args));
			}
			else
			{
				bindings[service] = args => Create(implementation, args);
			}
			return this;
		}

		public TcContainer BindInstance<TService>(TService instance)
		{
			bindings[typeof(TService)] = args => instance;
			return this;
		}

		public TcContainer BindFactory<TService>(Func<TService> factory)
		{
			bindings[typeof(TService)] = args => factory();
			return this;
		}

		public bool IsBound(Type service) => bindings.ContainsKey(service);

		public T Get<T>(params object[] arguments) => (T)Get(typeof(T), arguments);

		public object Get(Type service, params object[] arguments)
		{
			if (bindings.TryGetValue(service, out var factory))
				return factory(arguments);
			throw new InvalidOperationException("Nothing is bound to " + service.FullName);
		}

		public T Create<T>(params object[] arguments) => (T)Create(typeof(T), arguments);

		/// <summary>Makes an object of the given class.</summary>
		public object Create(Type type, params object[] arguments)
		{
			var constructors = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.OrderByDescending(c => c.GetParameters().Length);
			foreach (var constructor in constructors)
			{
				var parameters = constructor.GetParameters();
				var values = new object[parameters.Length];
				var ok = true;
				for (var i = 0; i < parameters.Length && ok; i++)
					ok = TryResolve(parameters[i], arguments, out values[i]);
				if (ok)
					return constructor.Invoke(values);
			}
			throw new InvalidOperationException("No constructor of " + type.FullName + " can be supplied");
		}

		private bool TryResolve(ParameterInfo parameter, object[] arguments, out object value)
		{
			var type = parameter.ParameterType;
			value = arguments.FirstOrDefault(a => a != null && type.IsInstanceOfType(a));
			if (value != null)
				return true;
			if (bindings.ContainsKey(type))
			{
				value = Get(type);
				return true;
			}
			if (IsLazy(type))
			{
				var target = type.GetGenericArguments()[0];
				var make = typeof(TcContainer).GetMethod(nameof(MakeLazy), BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(target);
				value = make.Invoke(this, new object[] { type });
				return true;
			}
			if (parameter.IsOptional)
			{
				value = parameter.DefaultValue is DBNull ? null : parameter.DefaultValue;
				return true;
			}
			return false;
		}

		private static bool IsLazy(Type type)
		{
			for (var t = type; t != null; t = t.BaseType)
			{
				if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Lazy<>))
					return true;
			}
			return false;
		}

		private object MakeLazy<T>(Type lazyType)
		{
			Func<T> factory = () => bindings.ContainsKey(typeof(T)) ? (T)Get(typeof(T)) : (T)Create(typeof(T));
			return Activator.CreateInstance(lazyType, factory);
		}
	}
}
