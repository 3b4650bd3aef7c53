namespace Flux.API
{
    public enum EHandlingFlip
    {
        /// <summary>
        /// 0 means no information, which is different from None = 1, an explicit choice not to
        /// flip.
        /// </summary>
        Unknown = 0,	// No information (default in Teamwork prior to 2015.1)
        None = 1,		// No flip
        Bump = 2,		// Stop and wait for user to flip part
        RotateL = 3,		// Flip pane counter-clockwise (left) 90 degrees
        RotateR = 4,		// Flip pane clockwise (right) 90 degrees
        Rotate180 = 5,		// Flip pane clockwise (right) 180 degrees
        Flip = 6,		// Flip pane left-right
    }
}
