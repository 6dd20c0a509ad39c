namespace LanreNo.Commander.Commands
{
    /// <summary>
    /// The outcome of a command: no error, or an error with its message.
    /// </summary>
    internal sealed class CommandStatus
    {
        /// <summary>
        /// The outcome of a command that succeeded.
        /// </summary>
        public static readonly CommandStatus NoError = new CommandStatus(null);

        private CommandStatus(string message)
        {
            Message = message;
        }

        /// <summary>
        /// The error message; null when the command succeeded.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// The outcome of a command that failed with the given message.
        /// </summary>
        public static CommandStatus Error(string message)
        {
            return new CommandStatus(message ?? string.Empty);
        }
    }
}
