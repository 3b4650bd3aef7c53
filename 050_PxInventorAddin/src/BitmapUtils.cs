/*
 * Loads an embedded resource image into a bitmap. Any failure, including a missing resource, is
 * rethrown as a plain exception that carries only the original message text.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace PxInventor.Addin;

public static class BitmapUtils
{
    public static Bitmap LoadBitmapFromEmbeddedResource(string resourceName, Assembly assembly)
    {
        try
        {
            using Stream stream = assembly.GetManifestResourceStream(resourceName)
                                    ?? throw new System.IO.FileNotFoundException();
            using Bitmap source = new Bitmap(stream);
            // The copy stays usable after the stream and source bitmap are disposed.
            return new Bitmap(source);
        }
        catch (Exception ex)
        {
            throw new Exception("Error loading bitmap image from embedded resource: " + ex.Message);
        }
    }
}
