using System;
using System.Data.SqlClient;
using System.Runtime.InteropServices;

using Melretro.SQLsafe.Service.Backup.File;
using Melretro.SQLsafe.Shared.Service;

namespace Melretro.SQLsafe.Service.Backup.Operations
{
    /// <summary>
    /// Backup operation object.  Tracks the context and methods for a particular backup operation.
    /// </summary>
    public interface IOperation
    {
       /// <summary>
       /// Backup cache size configured for this operation
       /// </summary>
       /// <value>Backup cache size in bytes</value>
       int BackupCacheSize { get; }

       /// <summary>
       /// Processor Architecture of the computer executing the backup.
       /// </summary>
       /// <value>The hardware processor architecture.</value>
       int BackupSetProcessorArchitecture { get; } 

       /// <summary>
       /// How much data (in bytes) per write operation is written to each dataset device.
       /// </summary>
       /// <value>Size in bytes.</value>
       int WriteBlockSize { get; set; } 

       /// <summary>
       /// Metadata (compression ratio, etc.) about each of the archives created by this backup operation.
       /// </summary>
       /// <value>The backup archives.</value>
       BackupArchiveFile[] BackupArchives { get; }

       /// <summary>
       /// Configuration for an XTSS engine
       /// </summary>
       /// <value>XTSS engine configuration.</value>
       EngineOperationConfig Config { get; }

       /// <summary>
       /// Whether at least one engine for this operation returned an error.
       /// </summary>
       /// <value>The engine error.</value>
       Boolean EngineError { get; }

       /// <summary>
       /// record transferred kb of engine
       /// </summary>
       /// <param name="compressed">Amount of compressed KB transferred.</param>
       /// <param name="uncompressed">Amount of uncompressed KB transferred</param>
       void AddToTransferKBCounters(Int32 compressed, Int32 uncompressed);


       /// <summary>
       /// Returns whether or not this operation had a certain flag specified (true) or
       /// if that flag is missing from the stringCommands specified in the settings frame (false).
       /// </summary>
       /// <param name="flag">Parameter.</param>
       Boolean IsFilenameFlagSet(String flag);

       /// <summary>
       /// This method is called from the device manager to request if a specific engine is stopped
       /// </summary>
       Boolean IsEngineStopped(int engine);

       /// <summary>
       /// Get an exception that caused one or more engines to fail
       /// </summary>
       System.Exception GetEngineException(int engine);
    }
}
