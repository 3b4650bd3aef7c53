using System;

namespace Flux
{
    /// <summary>
    /// Byte arrays are the encoded configurations that get sent to the machine.
    /// </summary>
    public interface IUnloader
    {
        /// <summary> Which machine are we supporting? </summary>
        int Id { get; }

        /// <summary> Name of the unloader. </summary>
        string Name { get; }

        /// <summary> Version of the unloader. </summary>
        string Version { get; }

        /// <summary> Whether we know how to load a new sheet. </summary>
        bool CanLoadSheet { get; }

        /// <summary> Whether we know how to unload parts. </summary>
        bool CanUnloadParts { get; }

        /// <summary> Configures the loader for the layout. </summary>
        byte[] ConfigureLoader(Layout lay);

        /// <summary> Configures the pickup for the cut entity. </summary>
        byte[] ConfigurePickup(CutEntity ce);
    }
}
