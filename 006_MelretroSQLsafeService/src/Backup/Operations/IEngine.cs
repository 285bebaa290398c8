using System;

namespace Melretro.SQLsafe.Service.Backup.Operations
{
    /// <summary>
    /// Provides control over an IO Engine.
    /// </summary>
    public interface IEngine : IDisposable
    {
        /// <summary>
        /// Virtual device number on which the async operations are being performed This device number is used as the index to obtain the generic properties from the virtualdevicearraypointer.
        /// </summary>
        /// <value>The virtual device number.</value>
        int VirtualDeviceNumber { get; }

        /// <summary>
        /// Parent backup operation that created this Engine
        /// </summary>
        /// <value>The parent operation.</value>
        IOperation ParentOperation { get; }

        /// <summary>
        /// Get the exception that stopped the engine if it was stopped.
        /// </summary>
        System.Exception EngineException { get; }

        /// <summary>
        /// Returns true if the engine has completed or has been stopped due to an exception
        /// </summary>
        Boolean Stopped { get; }
    }
}
