namespace ModuleRuntime
{
    using System;
    using System.Runtime.Serialization;
    using System.Runtime.ConstrainedExecution;
    using System.Runtime.CompilerServices;
    using System.Security;
    using System.Security.Permissions;

    /// <summary>
    /// Custom exception type that indicates that loading a module failed.
    /// </summary>
    [Serializable]
    internal class ModuleLoadException : Exception
    {
        /// <summary>
        /// Constant used as part of a string that indicates a nested exception possibly
        /// occurred during the loading failure. In this case, a second
        /// exception is thrown, ModuleLoadExceptionHandlerException,
        /// which combines the two exceptions and indicates the nested
        /// exception occurred.
        /// </summary>
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

        /// <summary>
        /// Constructor used for deserialization.
        /// </summary>
        /// <param name="info">Serialized object data about the exception just being thrown.</param>
        /// <param name="context">Contextual information about the source or destination.</param>
        protected ModuleLoadException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        
        /// <summary>
        ///  Initializes a new instance of the System.Exception class with a specified
        ///  error message and a reference to the inner exception that is the cause of
        ///  this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. If the innerException parameter is not Nothing, the current exception is raised in a catch block that handles the inner exception.</param>
        public ModuleLoadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
        
        /// <summary>
        /// Construtor.
        /// </summary>
        /// <param name="message">Message indicating why the exception was thrown.</param>
        public ModuleLoadException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// This exception is thrown when the original exception was a
    /// module load exception and there also was an exception raised
    /// in the exception handler code.
    /// </summary>
    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// The message is followed by the primary (inner) exception and then the nested one, each
        /// between its own start and end markers.
        /// </summary>
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
        private Exception m_NestedException;

        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The nested exception is kept under its own key because the base Exception
            // serialization does not store it.
            this.NestedException = (Exception)info.GetValue("NestedException", typeof(System.Exception));
        }

        /// <summary>
        /// innerException is the original failure to load the module; nestedException is the one
        /// raised while that failure was being handled.
        /// </summary>
        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException)
        {
            this.NestedException = nestedException;
        }

        public Exception NestedException
        {
            get
            {
                return this.m_NestedException;
            }
            set
            {
                this.m_NestedException = value;
            }
        }

        /// <summary>
        /// This method returns a string containing the ToString
        /// results of both the inner exception and the nested exception.
        /// </summary>
        public override string ToString()
        {
            // A missing inner or nested exception prints as an empty section, not as an error.
            String vInnerStack;
            String vNestedStack;

            if (this.InnerException != null)
            {
                vInnerStack = this.InnerException.ToString();
            }
            else
            {
                vInnerStack = String.Empty;
            }

            if (this.NestedException != null)
            {
                vNestedStack = this.NestedException.ToString();
            }
            else
            {
                vNestedStack = String.Empty;
            }

            return String.Format(formatString, GetType(), (Message != null) ? Message : String.Empty, (vInnerStack != null) ? vInnerStack : String.Empty, (vNestedStack != null) ? vNestedStack : String.Empty);
        }

        /// <summary>
        /// Method which populates object information about the exception.
        /// </summary>
        /// <param name="info">Serialized object data about the exception being thrown.</param>
        /// <param name="context">Contextual information about the source or destination.</param>
        [System.Security.SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            // Must use the same key that the deserialization constructor reads.
            info.AddValue("NestedException", this.NestedException, typeof(Exception));
        }
    }
}
