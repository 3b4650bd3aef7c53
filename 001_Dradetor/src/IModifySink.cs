/*
 * Receives the object that was modified.
 */
namespace Dradetor
{
    public interface IModifySink
    {
        void Modified(object obj);
    }
}
