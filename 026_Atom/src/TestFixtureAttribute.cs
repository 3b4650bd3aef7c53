/*
 * Attributes that TestRunner reads through reflection: a fixture marker for classes, and test,
 * expected-exception, prefix and suffix markers for methods. A fixture defaults to an empty Tag
 * and to the UNORDERED order.
 */
namespace Atom {
using System;

[AttributeUsage (AttributeTargets.Class, AllowMultiple = false)]
public class TestFixtureAttribute : Attribute
{
	/// <summary>
	/// RunTests sorts fixtures by Order in ascending order and then by name, so a fixture that sets
	/// no Order runs after any with a smaller Order.
	/// </summary>
	public const double UNORDERED = 99999999;
	
	public TestFixtureAttribute () {
		Tag = "";
		Order = UNORDERED;
		}
	public TestFixtureAttribute (string name) {
		Name = name;
		Tag = "";
		Order = UNORDERED;
		}
	public string Name { get ; set; }
	public string Tag { get ; set; }
	public double Order { get; set; }
	}

[AttributeUsage (AttributeTargets.Method, AllowMultiple = false)]
public class TestAttribute : Attribute
{
	public TestAttribute () { }
	public TestAttribute (string name) { Name = name; }
	public string Name { get; set; }
	public bool Skip { get; set; }
	public bool OnlyThis { get; set; }
	}

[AttributeUsage (AttributeTargets.Method, AllowMultiple = true)]
public class ExpectedExceptionAttribute : Attribute
{
	/// <summary>
	/// TypeName is matched against the full type name of the thrown exception; TestTag, if set,
	/// must also equal the exception's Data["TestTag"].
	/// </summary>
	public ExpectedExceptionAttribute (string typeName) { TypeName = typeName; }
	public string TypeName { get; set; }
	public string TestTag { get; set; }
	}

[AttributeUsage (AttributeTargets.Method, AllowMultiple = false)]
public class TestPrefixAttribute : Attribute
{ public TestPrefixAttribute () { } }

[AttributeUsage (AttributeTargets.Method)]
public class TestSuffixAttribute : Attribute
{ public TestSuffixAttribute () { } }

}
