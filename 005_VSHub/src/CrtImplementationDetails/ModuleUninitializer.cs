/*
 * Keeps a stack of EventHandler callbacks and runs them all when the current AppDomain unloads or
 * the process exits. The static constructor creates the shared lock and the single instance, whose
 * private constructor subscribes SingletonDomainUnload to both events. AddHandler and
 * SingletonDomainUnload take the same lock, so no handler can be pushed while the stack is being
 * run. Because a Stack enumerates from the top down, handlers run in reverse order of
 * registration.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;

namespace CrtImplementationDetails {
    internal class ModuleUninitializer : Stack {
        /// <summary>
        /// One lock shared by AddHandler and the unload callback, so pushing and running the
        /// handlers never overlap.
        /// </summary>
        private static object @lock;

        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler) {
            Boolean lockTaken = false;
            // Marks the following try as a constrained execution region, so the finally that
            // releases the lock is prepared ahead of time.
            RuntimeHelpers.PrepareConstrainedRegions();
            try {
                RuntimeHelpers.PrepareConstrainedRegions();
                // lockTaken is set only when the lock is really taken, so the finally releases it
                // only in that case.
                Monitor.Enter(@lock, ref lockTaken);
                // Prepares the delegate now, so it can be called from the constrained region at
                // unload time.
                RuntimeHelpers.PrepareDelegate(handler);
                // Pushed on top: registering A and then B makes the unload callback run B first
                // and then A.
                Push(handler);
            }
            finally {
                if (lockTaken) {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer() {
            @lock = new Object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer() {
            EventHandler domainUnload = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += domainUnload;
            // One delegate serves both events, so a domain unload and a process exit both reach
            // the same handler list.
            AppDomain.CurrentDomain.ProcessExit += domainUnload;
        }

        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(Object source, EventArgs arguments) {
            Boolean lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                IEnumerator enumerator = GetEnumerator();
                try {
                    // If a handler throws, the remaining handlers are skipped and the exception
                    // leaves after the enumerator is disposed and the lock is released.
                    while (enumerator.MoveNext()) {
                        ((EventHandler)enumerator.Current).Invoke(source, arguments);
                    }
                }
                finally {
                    // A non-generic enumerator is not always disposable, so it is tested with as
                    // before Dispose is called.
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null) {
                        disposable.Dispose();
                    }
                }
            }
            finally {
                if (lockTaken) {
                    Monitor.Exit(@lock);
                }
            }
        }
    }

    /// <summary>
    /// Serializable exception with no added data; the protected constructor rebuilds it from
    /// SerializationInfo during deserialization.
    /// </summary>
    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : Exception {
        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context)
            : base(info, context) {

        }

        public OpenMPWithMultipleAppdomainsException() {

        }
    }
}
