/*
 * Holds a thread-shared on/off flag in a 64-bit field (0 clear, nonzero set), touched only through
 * Interlocked so no lock is needed.
 */
using System.Threading;

namespace Seagull.Pipes
{
    class AtomicFlag
    {
        public AtomicFlag()
        {
            Clear();
        }

        public void Set()
        {
            Interlocked.Exchange(ref _atomicInt64, 1);
        }

        public void Clear()
        {
            Interlocked.Exchange(ref _atomicInt64, 0);
        }

        public bool IsSet()
        {
            if (Interlocked.Read(ref _atomicInt64) == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the old state: false from Exchange(true) means this call set it.
        /// </summary>
        public bool Exchange(bool newValue)
        {
            return Interlocked.Exchange(ref _atomicInt64, (newValue ? 1 : 0)) != 0;
        }

        long _atomicInt64;
    }
}
