/*
 * Three exit-code handling modes with the fixed values 0, 1 and 2.
 */
namespace Valdano.Installation.Component
{
    internal enum TeExitCodeHandling
    {
        Default = 0,
        WindowsInstaller = 1,
        Ignore = 2
    }
}
