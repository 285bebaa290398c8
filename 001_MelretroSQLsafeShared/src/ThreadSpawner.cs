using System.Threading;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Starts named threads.  A name that begins with '@' is put after the name of the thread that
    /// starts it, so log entries show which thread a worker came from.
    /// </summary>
    public static class ThreadSpawner
    {
        /// <summary>
        /// The name for a new thread: <paramref name="name"/>, after the current thread's name when
        /// it begins with '@'.
        /// </summary>
        public static string BuildThreadName(string name)
        {
            if (name != null && name.StartsWith("@"))
                return (Thread.CurrentThread.Name ?? Thread.CurrentThread.ManagedThreadId.ToString()) + name;
            return name;
        }

        /// <summary>
        /// Starts a background thread, which does not keep the process alive.
        /// </summary>
        public static Thread StartBackground(string name, ThreadStart start)
        {
            return Start(name, start, true);
        }

        /// <summary>
        /// Starts a foreground thread, which keeps the process alive until it ends.
        /// </summary>
        public static Thread StartForeground(string name, ThreadStart start)
        {
            return Start(name, start, false);
        }

        private static Thread Start(string name, ThreadStart start, bool background)
        {
            Thread thread = new Thread(start);
            thread.Name = BuildThreadName(name);
            thread.IsBackground = background;
            thread.Start();
            return thread;
        }
    }
}
