using System.Threading;

namespace selmcrmi
{
    /// <summary>
    /// A named system mutex whose wait survives an owner that ended without releasing it.
    /// </summary>
    public class SafeMutex
    {
        private readonly Mutex m_mutex;

        public SafeMutex(string name)
        {
            m_mutex = new Mutex(false, name);
        }

        public bool WaitOne()
        {
            try
            {
                return m_mutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                return true;
            }
        }

        public void Release()
        {
            m_mutex.ReleaseMutex();
        }
    }
}
