/*
 * Enumerates setup and startup error codes, numbered in order from None (0), with two members
 * given explicit values.
 */
namespace Dradetor
{
    public enum ESetupError
    {
        None,

        UknownError,
        NotInstalled,
        NotReady,
        PXConfigError,
        PXConfigErrorDev,
        

        DBNotInstalled,
        DBNotReady,

        FXNotInstalled,
        FXNotReady,

        MCAMNotInstalled,
        MCAMNotReady,
        MCAMConfigError,
        ConnectionError,
        ApplicationOutOfDate,
        LicenseNotAvailable,
        LicenseNotValid,
        CannotUpdateSchema,
        SchemaIsNewer,
        DevLockMissing,
        DataSourceMissing,
        /// <summary>
        /// The 21 repeats the next implicit value after DataSourceMissing (20), so inserting a
        /// member above it gives two names the value 21. Metacam_Settings_Wrong aliases
        /// MCAMConfigError (12).
        /// </summary>
        Initial_Payment_Required = 21, Metacam_Settings_Wrong = MCAMConfigError,
    };
}
