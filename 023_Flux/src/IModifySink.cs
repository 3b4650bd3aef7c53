namespace Flux;

/// <summary> Sink for the fact that something changed. </summary>
public interface IModifySink
{
    /// <summary>
    /// Receives the object that changed.
    /// </summary>
    void Modified(object obj);
}
