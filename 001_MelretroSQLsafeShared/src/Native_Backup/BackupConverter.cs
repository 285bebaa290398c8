/*
 * Chains conditional update steps into a singly linked pipeline. Run applies a step's updater to
 * the shared result when its predicate accepts the config. It then always passes the same config
 * and result to the next step, so every step is tried in the order it was added, and several steps
 * may update the result.
 */
using System;

namespace Melretro.SQLsafe.Shared.Native_Backup
{
    public class BackupConverter<T, TK>
    {
        public BackupConverter(Func<T, bool> predicate, Action<T, TK> updater)
        {
            Predicate = predicate;
            Updater = updater;
        }

        private Func<T, bool> Predicate { get; set; }
        private Action<T, TK> Updater { get; set; }
        private BackupConverter<T, TK> Next { get; set; }

        public void Run(T config, TK result)
        {
            if (Predicate.Invoke(config))
            {
                Updater.Invoke(config, result);
            }

            if (Next != null)
            {
                Next.Run(config, result);
            }
        }

        /// <summary>
        /// Walks to the tail and appends there. It returns the head, not the added step, so
        /// a.AddToPipe(b).AddToPipe(c) runs a, b, c in that order.
        /// </summary>
        public BackupConverter<T, TK> AddToPipe(BackupConverter<T,TK> next)
        {
            if (Next != null)
            {
                Next.AddToPipe(next);
            }
            else
            {
                SetNext(next);
            }

            return this;
        }

        private void SetNext(BackupConverter<T,TK> next)
        {
            Next = next;
        }
    }
}
