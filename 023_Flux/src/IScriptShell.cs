using System;

namespace Flux
{
    /// <summary>
    /// A console abstraction so scripts can run without a real console.
    /// </summary>
    public interface IScriptShell
    {
        /// <summary> Set the color of the text to display. </summary>
        ConsoleColor Color { set; }

        /// <summary> Read a line from the Console. Null means EOF or none available. </summary>
        string? ReadLine();

        /// <summary> Set the colors back to default. </summary>
        void ResetColor();

        /// <summary> Set the shell's title (of the console window). </summary>
        string Title { set; }

        /// <summary> Write the given text to the Console. </summary>
        void Write(string text);

        /// <summary> Write the given text and a newline to the Console. </summary>
        void WriteLine(string text);
    }
}
