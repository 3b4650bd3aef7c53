using Microsoft.VisualBasic.ApplicationServices;

namespace cftrumpl_clr.My
{
    /// <summary>
    /// The VB "My" access point of this console program: My.Application is its ConsoleApplicationBase.
    /// </summary>
    internal static class MyProject
    {
        private static readonly ConsoleApplicationBase m_Application = new ConsoleApplicationBase();

        internal static ConsoleApplicationBase Application
        {
            get { return m_Application; }
        }
    }
}
