/*
 * Exposes a material's name, FName and alternative names, all of them settable.
 */
using System;

namespace Dradetor
{
    public interface IMaterial
    {
        String Name { get; set; }
        String FName { get; set; }
        String[] AltNames { get; set; }
    }
}
