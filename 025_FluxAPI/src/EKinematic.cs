namespace Flux.API
{
    // This enumeration describes inverse forward kinematics
    public enum EKinematic
    {
        /// <summary>
        /// Inverse = 0 is the default.
        /// </summary>
        Inverse = 0,
        Forward = 1,
    }
}
