using System;
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    /// <summary>
    /// Owns a TSM API session number; releasing it terminates the session.
    /// </summary>
    public sealed class TsmSessionHandle : SafeHandle
    {
        private readonly TsmSessionInfo info;

        /// <summary>
        /// Wraps a session opened by tsmInitEx.
        /// </summary>
        /// <param name="sessionHandle">The session number returned by the API.</param>
        /// <param name="info">The session information queried after the open.</param>
        internal TsmSessionHandle(uint sessionHandle, TsmSessionInfo info)
            : base(IntPtr.Zero, true)
        {
            this.info = info;
            SetHandle((IntPtr)sessionHandle);
        }

        /// <summary>
        /// The session information queried when the session was opened.
        /// </summary>
        public TsmSessionInfo Info
        {
            get { return info; }
        }

        /// <summary>
        /// The node name the session runs as.
        /// </summary>
        public string ClientNode
        {
            get { return info.id; }
        }

        public override bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        protected override bool ReleaseHandle()
        {
            return NativeMethods.TsmTerminate((uint)handle) == NativeMethods.TsmRcOk;
        }

        /// <summary>
        /// The session number passed to the native calls.
        /// </summary>
        public static explicit operator uint(TsmSessionHandle sessionHandle)
        {
            return (uint)sessionHandle.handle;
        }

        public override string ToString()
        {
            return ((uint)handle).ToString();
        }
    }
}
