/*
 * Provides exception types for module load failures and a process-wide stack of cleanup handlers.
 * The static constructor creates one ModuleUninitializer, whose constructor hooks a single handler
 * to both DomainUnload and ProcessExit. AddHandler pushes callbacks under a shared lock, and
 * SingletonDomainUnload walks the stack under the same lock, calling each one. A Stack enumerates
 * from the top, so the last handler added runs first. The stack is enumerated, not popped, so
 * handlers stay registered after they run.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;
namespace CrtImplementationDetails
{
    /// <summary>
    /// This type shares its name with System.Exception, so inside this namespace the base type has
    /// to be written fully qualified.
    /// </summary>
    [Serializable]
    internal class Exception : System.Exception
    {
        /// <summary>
        /// Lets serialization rebuild the exception from a SerializationInfo.
        /// </summary>
        protected Exception(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public Exception(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }

        public Exception(string message)
            : base(message)
        {
        }
    }
}
namespace CrtImplementationDetails
{
    [Serializable]
    internal class ModuleLoadException : System.Exception
    {
        public const string Nested = @"A nested exception occurred after the primary exception that caused the C++ module to fail to load.
";
        protected ModuleLoadException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public ModuleLoadException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }

        public ModuleLoadException(string message)
            : base(message)
        {
        }
    }

    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// Placeholders: {0} is the runtime type, {1} the message, {2} the inner exception text and
        /// {3} the nested exception text.
        /// </summary>
        private const string formatString =
            "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        private System.Exception _Nested;

        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads the entry that GetObjectData writes under "NestedException". Both places must
            // use the same key.
            NestedException = (System.Exception)info.GetValue("NestedException", typeof(System.Exception));
        }

        public ModuleLoadExceptionHandlerException(string message, System.Exception innerException,
            System.Exception nestedException)
            : base(message, innerException)
        {
            NestedException = nestedException;
        }

        public System.Exception NestedException
        {
            get { return _Nested; }
            set { _Nested = value; }
        }

        /// <summary>
        /// A null message, inner exception or nested exception becomes an empty string. For
        /// example, with neither an inner nor a nested exception, the output is the type and
        /// message followed by two empty sections.
        /// </summary>
        public override string ToString()
        {
            string innerExceptionString;
            if (InnerException != null)
            {
                innerExceptionString = InnerException.ToString();
            }
            else
            {
                innerExceptionString = string.Empty;
            }

            string nestedExceptionString;
            if (NestedException != null)
            {
                nestedExceptionString = NestedException.ToString();
            }
            else
            {
                nestedExceptionString = string.Empty;
            }

            return string.Format(formatString, GetType(), ((Message != null) ? Message : string.Empty),
                ((innerExceptionString != null) ? innerExceptionString : string.Empty),
                ((nestedExceptionString != null) ? nestedExceptionString : string.Empty));
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("NestedException", NestedException, typeof(System.Exception));
        }
    }

    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// The same lock guards pushing handlers and running them, so a handler cannot be added
        /// while the stack is being enumerated.
        /// </summary>
        private static object @lock;

        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            var lockTaken = false;
            // Marks the following try/finally as a constrained region, so the finally block that
            // releases the lock is prepared in advance and still runs under resource pressure.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                // lockTaken turns true only once the lock is actually taken, so the finally block
                // releases only a lock that is held.
                Monitor.Enter(@lock, ref lockTaken);
                // Prepares the handler ahead of time so it can run later on the unload path.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            @lock = new object();
            // The lock object is created before the instance, so it already exists when AddHandler
            // or the unload handler uses it.
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            var eventHandler = new EventHandler(SingletonDomainUnload);
            // One delegate serves both events, so each event that fires walks the whole stack.
            AppDomain.CurrentDomain.DomainUnload += eventHandler;
            AppDomain.CurrentDomain.ProcessExit += eventHandler;
        }

        [PrePrepareMethod, SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            var lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                // If a handler throws, the finally blocks still dispose the enumerator and release
                // the lock before the exception propagates. The handlers after it do not run.
                var enumerator = GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler) enumerator.Current)(source, arguments);
                    }
                }
                finally
                {
                    // A non-generic enumerator need not implement IDisposable, so it is disposed
                    // only if it does.
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
    }

    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : System.Exception
    {
        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// The only public constructor takes no message or inner exception.
        /// </summary>
        public OpenMPWithMultipleAppdomainsException()
        {
        }
    }
}
