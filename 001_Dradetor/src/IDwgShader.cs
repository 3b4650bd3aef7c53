/*
 * Maps a string tag to a Color32.
 */
namespace Dradetor
{
    public interface IDwgShader
    {
        Color32 GetColor(string tag);
    }
}
