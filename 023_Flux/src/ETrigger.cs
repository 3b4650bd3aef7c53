using System.Security.Cryptography;

namespace Flux
{
    /// <summary>
    /// Defines the trigger points.
    /// </summary>
    public enum ETrigger
    {
        /// <summary>
        /// When a part is saved.
        /// </summary>
        PartSaved = 0,

        /// <summary>
        /// When a job is saved.
        /// </summary>
        JobSaved,

        /// <summary>
        /// When a part's toolpath is computed.
        /// </summary>
        ToolpathComplete
    }
}
