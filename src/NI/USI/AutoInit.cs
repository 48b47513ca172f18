using System;

namespace NI.USI
{    
    /// <summary>
    /// Helper Class: Internal Class to include automatic usi init/cleanup
    /// </summary>
    class AutoInit : IDisposable 
    {
        /// <summary>
        /// Constructor: Automatically calls init. 
        /// </summary>
        public AutoInit()
        {
            // Every instance must be paired with one Dispose, which makes the matching usiCleanup
            // call.
            Api.usiInit();
        }

        /// <summary>
        /// Destructor: The cleanup is left to Dispose.
        /// </summary>
        ~AutoInit()
        {
                // do nothing
        }
        
        /// <summary>
        /// Disposes all NI.USI resources held by this instance.
        /// </summary>
         public virtual void Dispose()
        {
            // The finalizer does not call this, so an undisposed instance never cleans up.
            Api.usiCleanup();
        }
        

    }
}
