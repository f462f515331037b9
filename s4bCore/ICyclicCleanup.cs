/*
 * Contract for objects whose stale entries are purged periodically through CyclicCleanup.
 */
namespace s4bCore
{
    public interface ICyclicCleanup
    {
        void CyclicCleanup();
    }
}
