using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    /// <summary>
    /// Backup queries against the TSM server, used to turn object names into object IDs and back.
    /// </summary>
    internal static class Query
    {
        /// <summary>The filespace every SQL Safe object is stored in.</summary>
        private const string Filespace = "SQLsafe";

        /// <summary>Matches any high or low level name.</summary>
        private const string AnyName = "\\*";

        /// <summary>
        /// Gets the ID of the active backup object with the given names.
        /// </summary>
        /// <exception cref="TsmObjectNotFoundException">If no such object exists.</exception>
        internal static Struct64 GetObjectID(TsmSessionHandle sessionHandle, string highLevel, string lowLevel)
        {
            foreach (var response in QueryBackups(sessionHandle, highLevel, lowLevel, NativeMethods.TsmActive))
            {
                return response.objId;
            }

            throw new TsmObjectNotFoundException(string.Format("No backup found with high level \"{0}\" and low level \"{1}\".", highLevel, lowLevel));
        }

        /// <summary>
        /// Looks up the names of the backup object with the given ID. Inactive objects are
        /// searched too when the options ask for them.
        /// </summary>
        /// <param name="queryHash">The object's high and low level names, keyed by <see cref="TSMOption"/>.</param>
        /// <exception cref="TsmObjectNotFoundException">If no such object exists.</exception>
        internal static void GetObjectNameFromId(TsmSessionHandle sessionHandle, uint hi, uint lo, Hashtable options, out Hashtable queryHash)
        {
            var state = (options != null && options[TSMOption.IncludeInactive] is bool && (bool)options[TSMOption.IncludeInactive])
                            ? NativeMethods.TsmAnyMatch
                            : NativeMethods.TsmActive;

            foreach (var response in QueryBackups(sessionHandle, AnyName, AnyName, state))
            {
                if (response.objId.hi == hi && response.objId.lo == lo)
                {
                    queryHash = new Hashtable();
                    queryHash[TSMOption.HighLevel] = response.objName.hl;
                    queryHash[TSMOption.LowLevel] = response.objName.ll;
                    return;
                }
            }

            throw new TsmObjectNotFoundException("No backup found with specified tsmid.");
        }

        /// <summary>
        /// Runs a backup query in the SQL Safe filespace and yields each object found; the query is
        /// ended when the enumeration ends.
        /// </summary>
        private static IEnumerable<QryRespBackupData> QueryBackups(TsmSessionHandle sessionHandle, string highLevel, string lowLevel, byte objectState)
        {
            var objectName = new ObjectName();
            objectName.fs = Filespace;
            objectName.hl = highLevel.StartsWith("\\") ? highLevel : "\\" + highLevel;
            objectName.ll = lowLevel.StartsWith("\\") ? lowLevel : "\\" + lowLevel;
            objectName.objType = (byte)NativeMethods.TsmObjectFile;
            objectName.dirDelimiter = '\\';

            var responseSize = Marshal.SizeOf(typeof(QryRespBackupData));
            var namePointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ObjectName)));
            var responsePointer = Marshal.AllocHGlobal(responseSize);
            try
            {
                Marshal.StructureToPtr(objectName, namePointer, false);

                var queryData = new QueryBackupData();
                queryData.stVersion = (ushort)NativeMethods.QueryBackupDataVersion;
                queryData.objName = namePointer;
                queryData.owner = string.Empty;
                queryData.objState = objectState;

                NativeWrappers.BeginQuery(sessionHandle, QueryType.Backup, ref queryData);
                try
                {
                    while (true)
                    {
                        var dataBlock = new DataBlk();
                        dataBlock.stVersion = (ushort)NativeMethods.DataBlockVersion;
                        dataBlock.bufferLen = (uint)responseSize;
                        dataBlock.bufferPtr = responsePointer;
                        Marshal.WriteInt16(responsePointer, (short)NativeMethods.QryRespBackupDataVersion);

                        var result = NativeWrappers.GetNextQueryObject(sessionHandle, ref dataBlock);
                        if (result == NativeMethods.TsmRcFinished || result == NativeMethods.TsmQueryNoResults)
                        {
                            break;
                        }

                        yield return (QryRespBackupData)Marshal.PtrToStructure(responsePointer, typeof(QryRespBackupData));
                    }
                }
                finally
                {
                    NativeWrappers.EndQuery(sessionHandle);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(responsePointer);
                Marshal.FreeHGlobal(namePointer);
            }
        }
    }
}
