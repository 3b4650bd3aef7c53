/*
 * Lists how a selected value is written: PLAIN copies it unchanged, and MD5 and SHA512 replace it
 * with a Base64 hash.
 */
namespace Valdano.DradaRio.Cut.Iris
{
    public enum TeHashMethod
    {
        PLAIN,
        MD5,
        SHA512
    }
}
