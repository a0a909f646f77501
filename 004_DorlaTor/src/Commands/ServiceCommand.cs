namespace Commands
{
    internal partial class ServiceCommand
    {
        /// <summary>
        /// Set once in the constructor and exposed read-only.
        /// </summary>
        private ServiceCommand.CommandKind _kind;
        private string _name;
        private string[] _arguments;

        internal ServiceCommand(ServiceCommand.CommandKind kind, string name, string[] arguments)
        {
            _kind = kind;
            _name = name;
            _arguments = arguments;
        }

        #region Accessors

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public ServiceCommand.CommandKind Kind
        {
            get
            {
                return _kind;
            }
        }

        /// <summary>
        /// Returns the array itself, not a copy, so changes by the caller are visible to this
        /// command.
        /// </summary>
        public string[] GetArguments()
        {
            return _arguments;
        }

        #endregion
    }
}
