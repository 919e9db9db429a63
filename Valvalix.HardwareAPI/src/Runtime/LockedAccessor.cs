/*
 * Wraps each read and write of a value, reached through a ref-returning delegate, in a lock on a
 * caller-supplied object.
 */
namespace Valvalix.HardwareAPI.Runtime
{
  public class LockedAccessor<T>
  {
    public delegate ref T Accessor();

    private object   m_Mutex { get; }
    private Accessor m_Accessor { get; }

    public  T value
    {
      get { lock (m_Mutex) return m_Accessor(); }
      set { lock (m_Mutex) m_Accessor() = value; }
    }


    public LockedAccessor(object mutex, Accessor accessor)
    {
      m_Mutex    = mutex;
      m_Accessor = accessor;
    }
  }
}
