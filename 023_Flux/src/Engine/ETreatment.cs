using System;

namespace Flux;

public enum ETreatment
    {
        /// <summary>
        /// Zero means no treatment was visible on the base material.
        /// </summary>
        None                    = 0,       // base material surface treatment was not visible
        ElectroGalv             = 1,       // ElectroGalv
        HotDipGalv              = 2,       // HotDipGalv
        Galv                    = 3,       // Galv
        Primered                = 4,       // Primered
        Scaled                  = 5        // Scaled
    }
