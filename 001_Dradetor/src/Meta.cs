/*
 * Defines a command attribute naming a Str, and a data-less password marker attribute.
 */
namespace Dradetor
{
  public class CommandAttribute : Attribute
  {
    public CommandAttribute(Str name) { Name = name; }
    public Str Name { get; set; }
  }
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Enum)]
  public class PasswordAttribute : Attribute
  {
  }
}
