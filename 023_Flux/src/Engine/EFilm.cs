using System;

namespace Flux;

public enum EFilm
    {
        /// <summary>
        /// None = 0 is the unset value.
        /// </summary>
        None        = 0,
        OneSide     = 1,
        TwoSides    = 2
    }
