namespace Valdano.Installation.Component
{
    using System;
    using Valdano.Annotations.Code;

    /// <summary>
    /// Provides information about a step event.
    /// </summary>
    [PublicAPI]
    public class TcStepEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TcStepEventArgs"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public TcStepEventArgs(string message)
        {
            // The message is settable later, so handlers can change it after construction.
            Message = message;
        }

        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; set; }
    }
}
