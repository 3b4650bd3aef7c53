namespace Dradetor;

/// <summary>
/// The short name the suite's code uses for the process environment (DradetorEnvironment).
/// </summary>
public class BA : DradetorEnvironment {
}
