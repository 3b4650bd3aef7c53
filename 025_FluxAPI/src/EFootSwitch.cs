namespace Flux.API
{
    // This enumeration describes foot switch numbers available
    public enum EFootSwitch
    {
        FSwitch1 = 1,
        FSwitch2 = 2,
        /// <summary>
        /// 3 is FSwitch1 | FSwitch2, so it can be treated as a bit combination.
        /// </summary>
        FSwitch1And2 = 3,
        Hold = 4,
        FullTime = 5,
    }
}
