using System;

namespace Valvalix.HardwareAPI.Runtime
{
    public class Disposable : IDisposable
    {
        protected object disposedMutex { get; }
        protected bool disposed { get; private set; }

        protected Disposable()
        {
            disposedMutex = new object();
        }
        
        /// <summary>
        /// The finalizer calls Dispose, which runs the dispose hooks on the finalizer thread. An
        /// object whose constructor threw before this one ran (as in new Inverse3("not-a-port"))
        /// has no mutex and nothing to dispose.
        /// </summary>
        ~Disposable()
        {
            if (disposedMutex == null || disposed) return;
            
            Dispose();
        }
     
        protected void ThrowIfDisposed()
        {
            if (disposed) throw new ObjectDisposedException(GetType().Name);
        }

        protected virtual void PerformDispose()
        {
            
        }
        
        protected virtual void BeginDispose()
        {
            
        }
        
        /// <summary>
        /// Hooks run under disposedMutex, and the flag is set only after they return. An exception
        /// in a hook leaves the object not disposed, so a later Dispose can try again.
        /// </summary>
        public void Dispose()
        {
            lock (disposedMutex)
            {
                if (disposed) return;
                BeginDispose();
                PerformDispose();
                disposed = true;
            }
        }
    }
}
