namespace ModuleRuntime
{   
    using System;
    using System.Collections;
    using System.Runtime.ConstrainedExecution;
    using System.Runtime.CompilerServices;
    using System.Security;
    using System.Threading;

    /// <summary>
    /// This class calls the registered delegates when the app domain unloads or the process exits.
    /// This is a singleton anyway, even though it doesn't look like it.
    /// </summary>
    internal class ModuleUninitializer : System.Collections.Stack
    {
        /// <summary>
        /// Guards the handler stack both while handlers are added and while they are run at
        /// shutdown.
        /// </summary>
        static object @lock;
        
        internal static ModuleUninitializer _ModuleUninitializer;
        
        /// <summary>
        /// This method adds a delegate to a sort of list of delegates that get called when the AppDomain unload event fires.
        /// </summary>
        /// <param name="handler">Delegate to be added to the list</param>
        [System.Security.SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            
            // The lock is taken inside the try with gotLock, so it is released only if it was
            // actually taken, even when a fault interrupts the call.
            bool gotLock = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();            
                Monitor.Enter(@lock, ref gotLock);
                // The delegate is prepared ahead of time so it can run at unload without needing
                // JIT compilation.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (gotLock)
                    System.Threading.Monitor.Exit(@lock);
            }
            
        }

        /// <summary>
        /// Creating the single instance here hooks both DomainUnload and ProcessExit once for the
        /// whole domain.
        /// </summary>
        [System.Security.SecurityCritical]
        static ModuleUninitializer()
        {
            @lock = new Object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        /// <summary>
        /// Private constructor, so this class can only be instantiated from within.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler singletonDomainUnload = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += singletonDomainUnload;
            // The same handler is attached to both events, so whichever of them fires runs the
            // registered handlers.
            AppDomain.CurrentDomain.ProcessExit += singletonDomainUnload;
        }

        /// <summary>
        /// This method calls all the delegates that were added, most recently added first.
        /// </summary>
        /// <param name="source">Object that is raising the event (either the current domain or process).</param>
        /// <param name="arguments">Event data passed on to each delegate.</param>
        [PrePrepareMethod]
        [System.Security.SecurityCritical]
        private void SingletonDomainUnload(Object source, System.EventArgs arguments)
        {
            bool gotLock = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                System.Threading.Monitor.Enter(@lock, ref gotLock);

                // Stack enumeration yields the handlers newest first, so modules are torn down in
                // the reverse order they registered. An exception from one handler stops the
                // handlers after it.
                IEnumerator enumerator = this.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler)(enumerator.Current))(source, arguments);
                    }
                }
                finally
                {
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                        disposable.Dispose();
                }
            }
            finally
            {
                if (gotLock)
                    System.Threading.Monitor.Exit(@lock);
            }
        }
    }
}
