using System;

// Markers for the code analysis and for the object container of the installation host. They
// carry no behaviour of their own; the container reads Named, Singleton and StaticFactoryMethod.
namespace Valdano.Annotations
{
	[AttributeUsage(AttributeTargets.All)]
	public sealed class NotNullAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.All)]
	public sealed class CanBeNullAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.All)]
	public sealed class ItemNotNullAttribute : Attribute { }

	/// <summary>One instance per container.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class SingletonAttribute : Attribute { }

	/// <summary>The class is bound under this name.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class NamedAttribute : Attribute
	{
		public NamedAttribute(string name) { Name = name; }
		public string Name { get; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class DefinesNamedScopeAttribute : Attribute
	{
		public DefinesNamedScopeAttribute(string scopeName) { ScopeName = scopeName; }
		public string ScopeName { get; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class NameScopedAttribute : Attribute
	{
		public NameScopedAttribute(string scopeName) { ScopeName = scopeName; }
		public string ScopeName { get; }
	}

	/// <summary>The class is bound to itself, not to its interfaces.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BindToSelfAttribute : Attribute { }

	/// <summary>The class is not bound by convention.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class DontBindAttribute : Attribute { }

	/// <summary>Instances are made by the named static method of the class.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class StaticFactoryMethodAttribute : Attribute
	{
		public StaticFactoryMethodAttribute(string methodName) { MethodName = methodName; }
		public string MethodName { get; }
	}
}

namespace Valdano.Annotations.Code
{
	[Flags]
	public enum ImplicitUseTargetFlags
	{
		Default = Itself,
		Itself = 1,
		Members = 2,
		WithMembers = Itself | Members,
		WithInheritors = 4,
	}

	[AttributeUsage(AttributeTargets.All)]
	public sealed class UsedImplicitlyAttribute : Attribute
	{
		public UsedImplicitlyAttribute() { }
		public UsedImplicitlyAttribute(ImplicitUseTargetFlags targetFlags) { TargetFlags = targetFlags; }
		public ImplicitUseTargetFlags TargetFlags { get; }
	}

	[AttributeUsage(AttributeTargets.All)]
	public sealed class PublicAPIAttribute : Attribute { }
}
