using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.ServiceProcess;

[assembly: SuppressMessage("Microsoft.Design", "CA1050:DeclareTypesInNamespaces", Scope="namespace", Target="Melretro.SQLsafe.Shared.Tape.TSM")]

namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    /// <summary>Native wrapper methods for TSM.</summary>
    /// <remarks>
    /// <para>These methods simply make native calls to TSM and then throw an
    /// exception based on the error (as per the .NET system guidelines).  All
    /// parameters are passed by reference as required by TSM.
    /// </para>
    /// <para>Class is internal so they can not be called by any external component.</para>
    /// </remarks>
    [SuppressMessage("Microsoft.Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors", Justification = "This class is entire made up of static methods, so any instance of it is not only useless, but dangerous since you could null poiinter exceptions by using the instance variable.")]
    internal sealed class NativeWrappers
    {
        /// <summary>Prevents a default instance of the NativeWrappers class from being created.</summary>
        private NativeWrappers()
        {
        }

        /// <summary>
        /// Queries the TSM API library version.
        /// </summary>
        /// <param name="libApiVersion">API version information.</param>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.ProviderMissingLibraryException">
        /// If tsmapi.dll library is missing.
        /// </exception>
        internal static void QueryAPIVersionEx(ref TsmApiVersion libApiVersion)
        {
            try
            {
                // DllNotFoundException is raised on the first call into the missing library, which
                // is why this query works as the library check.
                NativeMethods.TsmQueryApiVersionEx(ref libApiVersion);
            }
            catch (DllNotFoundException)
            {
                throw new ProviderMissingLibraryException("TSM library tsmapi.dll not found.");
            }
        }

        /// <summary>
        /// Performs TSM environment setup.
        /// </summary>
        /// <param name="mtFlag">Either ThreadProcFlag.Multithread or ThreadProcFlag.SingleThread.</param>
        /// <param name="envSetUp">Configuration information for TSM.</param>
        internal static void SetUpEnvironment(int mtFlag, TsmEnvSetup envSetUp)
        {
            short result = NativeMethods.TsmSetUp(mtFlag, ref envSetUp);
            if (result != 0)
            {
                // Setup has no session yet, so zero is passed in place of a session handle.
                throw new TsmEnvironmentSetupException(NativeUtilities.GetErrorMessageKill(result, 0U));
            }
        }

        /// <summary>
        /// Initializes a TSM session.
        /// </summary>
        /// <param name="sessionHandleOut">Session handle.</param>
        /// <param name="initIn">Session configuration information.</param>
        /// <param name="initOut">Session configuration information.</param>
        internal static void InitSession(
            ref uint sessionHandleOut,
            ref TsmInitIn initIn,
            ref TsmInitOut initOut)
        {
            short result = NativeMethods.TsmInitEx(ref sessionHandleOut, ref initIn, ref initOut);
            if (result != 0)
            {
                // The handle returned by the failed init is passed on, so the error text can be
                // looked up and the handle cleaned up.
                throw new TsmSessionInitException(NativeUtilities.GetErrorMessageKill(result, sessionHandleOut));
            }
        }

        /// <summary>
        /// Queries information about a TSM session.
        /// </summary>
        /// <param name="sessionHandle">Session handle.</param>
        /// <param name="sessionInfo">Session configuration information.</param>
        internal static void QuerySessionInfo(uint sessionHandle, ref TsmSessionInfo sessionInfo)
        {
            short result = NativeMethods.TsmQuerySessInfo(sessionHandle, ref sessionInfo);
            if (result != 0)
            {
                throw new TsmQuerySessionException(NativeUtilities.GetErrorMessageKill(result, sessionHandle));
            }
        }

        /// <summary>
        /// Configures a filespace during in a TSM session.
        /// </summary>
        /// <param name="sessionHandle">Session handle.</param>
        /// <param name="filespaceData">Filespace configuration information.</param>
        internal static void RegisterFilespace(TsmSessionHandle sessionHandle, ref RegFSData filespaceData)
        {
            ArgumentHelper.AssertNotNull(sessionHandle, "sessionHandle");

            // The handle is cast to the native session number that every native call expects.
            short result = NativeMethods.TsmRegisterFilespace((uint)sessionHandle, ref filespaceData);
            switch (result)
            {
                case 0:
                // This code is accepted as success along with 0. No exception is thrown for it, so
                // callers never see it.
                case 2062:
                    break;
                default:
                    throw new TsmFilespaceRegistrationException(NativeUtilities.GetErrorMessageKill(result, (uint)sessionHandle));
            }
        }

        internal static void BeginTransaction(TsmSessionHandle sessionHandle)
        {
            ArgumentHelper.AssertNotNull(sessionHandle, "sessionHandle");

            short result = NativeMethods.TsmBeginTxn((uint)sessionHandle);
            if (result != 0)
            {
                throw new TsmBeginTransactionException(NativeUtilities.GetErrorMessageKill(result, (uint)sessionHandle));
            }
        }

        /// <summary>
        /// Ends a TSM transaction.
        /// </summary>
        /// <param name="sessionHandle">Session handle.</param>
        /// <param name="vote">
        /// Vote code indicating whether to commit or reject the operation.
        /// </param>
        internal static void EndTransaction(TsmSessionHandle sessionHandle, byte vote)
        {
            ArgumentHelper.AssertNotNull(sessionHandle, "sessionHandle");

            ushort reason = 0;
            // The native call fills reason when the server rejects the vote.
            short result = NativeMethods.TsmEndTxn((uint)sessionHandle, vote, ref reason);

            if (result != 0)
            {
                // A nonzero reason is reported in preference to the call's own result code.
                if (reason != 0)
                {
                    throw new TsmEndTransactionException(NativeUtilities.GetErrorMessageKill((short)reason, (uint)sessionHandle));
                }
                else
                {
                    throw new TsmEndTransactionException(NativeUtilities.GetErrorMessageKill(result, (uint)sessionHandle));
                }
            }
        }

        /// <summary>
        /// Binds a management class to an object during a TSM session.
        /// </summary>
        /// <param name="sessionHandle">Session handle.</param>
        /// <param name="objectName">Object to be bound to the management class.</param>
        /// <param name="sendType">Type of TSM send.</param>
        /// <param name="mcBindingKey">Configuration detail for the management class.</param>
        internal static void BindManagementClass(
            TsmSessionHandle sessionHandle,
            ref ObjectName objectName,
            SendType sendType,
            ref ManagementClassBindingKey mcBindingKey)
        {
            ArgumentHelper.AssertNotNull(sessionHandle, "sessionHandle");

            short result = NativeMethods.TsmBindManagementClass((uint)sessionHandle, ref objectName, sendType, ref mcBindingKey);
            if (result != 0)
            {
                throw new TsmBindManagementClassException(NativeUtilities.GetErrorMessageKill(result, (uint)sessionHandle));
            }
        }

        /// <summary>
        /// Sends an object to TSM.
        /// </summary>
        /// <param name="sessionHandle">Session handle.</param>
        /// <param name="sendType">Type of TSM send to use.</param>
        /// <param name="sendBuffer">Pointer to the send buffer.</param>
        /// <param name="objectName">Object configuration.</param>
        /// <param name="objectAttributes">TSM Object attribute configuration.</param>
        /// <param name="dataBlock">Data block to be sent.</param>
        internal static void SendObject(
            TsmSessionHandle sessionHandle,
            SendType sendType,
            IntPtr sendBuffer,
            ref ObjectName objectName,
            ref ObjectAttributes objectAttributes,
            IntPtr dataBlock)
        {
            ArgumentHelper.AssertNotNull(sessionHandle, "sessionHandle");

            short result = NativeMethods.TsmSendObj(
                                            (uint)sessionHandle,
                                            sendType,
                                            sendBuffer,
                                            ref objectName,
                                            ref objectAttributes,
                                            dataBlock);

            if (result != 0)
            {
                throw new TsmSendObjectException(NativeUtilities.GetErrorMessageKill(result, (uint)sessionHandle));
            }
        }

        /// <summary>
        /// Ends a TSM SendObj.
        /// </summary>
        /// <param name="sessionHandle">Session handle.</param>
        internal static void EndSendObject(TsmSessionHandle sessionHandle)
        {
            ArgumentHelper.AssertNotNull(sessionHandle, "sessionHandle");

            short result = NativeMethods.TsmEndSendObj((uint)sessionHandle);
            if (result != 0)
            {
                // The message is built without the Kill variant here and in the other NoKill
                // wrappers. The Kill variant is used in the remaining wrappers.
                throw new TsmEndSendObjectException(NativeUtilities.GetErrorMessageNoKill(result, (uint)sessionHandle));
            }
        }

        /// <summary>
        /// Deletes an object.
        /// </summary>
        /// <param name="sessionHandle">Session handle.</param>
        /// <param name="deleteType">Type of operation to perform.</param>
        /// <param name="deleteInfo">Configuration information for the object.</param>
        internal static void DeleteObject(
            TsmSessionHandle sessionHandle,
            TsmDeleteType deleteType,
            TsmDeleteInfo deleteInfo)
        {
            ArgumentHelper.AssertNotNull(sessionHandle, "sessionHandle");

            short result = NativeMethods.TsmDeleteObj((uint)sessionHandle, deleteType, deleteInfo);
            if (result != 0)
            {
                throw new TsmDeleteObjectException(NativeUtilities.GetErrorMessageNoKill(result, (uint)sessionHandle));
            }
        }

        /// <summary>
        /// Sends data for a TSM operation.
        /// </summary>
        /// <param name="sessionHandle">Session handle.</param>
        /// <param name="dataBlock">Data for TSM.</param>
        internal static void SendData(TsmSessionHandle sessionHandle, ref DataBlk dataBlock)
        {
            ArgumentHelper.AssertNotNull(sessionHandle, "sessionHandle");

            short result = NativeMethods.TsmSendData((uint)sessionHandle, ref dataBlock);
            if (result != 0)
            {
                throw new TsmSendDataException(NativeUtilities.GetErrorMessageNoKill(result, (uint)sessionHandle));
            }
        }

        /// <summary>Starts an object query.</summary>
        /// <param name="sessionHandle">Session handle.</param>
        /// <param name="queryType">Type of query to perform.</param>
        /// <param name="queryBuffer">Pointer to the query buffer.</param>
        internal static void BeginQuery(TsmSessionHandle sessionHandle, QueryType queryType, IntPtr queryBuffer)
        {
            ArgumentHelper.AssertNotNull(sessionHandle, "sessionHandle");

            short result = NativeMethods.TsmBeginQuery((uint)sessionHandle, queryType, queryBuffer);
            switch (result)
            {
                case 0:
                // Result 2 is accepted along with 0 for pointer-based queries. The struct overload
                // below accepts only 0.
                case 2:
                    break;
                default:
                    throw new TsmBeginQueryException(NativeUtilities.GetErrorMessageNoKill(result, (uint)sessionHandle));
            }
        }

        /// <summary>Starts an object query.</summary>
        /// <param name="sessionHandle">Session handle.</param>
        /// <param name="queryType">Type of query to perform.</param>
        /// <param name="queryBuffer">Query buffer.</param>
        internal static void BeginQuery(
            TsmSessionHandle sessionHandle,
            QueryType queryType,
            ref QueryBackupData queryBuffer)
        {
            ArgumentHelper.AssertNotNull(sessionHandle, "sessionHandle");

            short result = NativeMethods.TsmBeginQuery((uint)sessionHandle, queryType, ref queryBuffer);
            if (result != 0)
            {
                throw new TsmBeginQueryException(NativeUtilities.GetErrorMessageNoKill(result, (uint)sessionHandle));
            }
        }

        /// <summary>Ends an object query.</summary>
        /// <param name="sessionHandle">Session handle.</param>
        internal static void EndQuery(TsmSessionHandle sessionHandle)
        {
            ArgumentHelper.AssertNotNull(sessionHandle, "sessionHandle");

            short result = NativeMethods.TsmEndQuery((uint)sessionHandle);
            if (result != 0)
            {
                throw new TsmEndQueryException(NativeUtilities.GetErrorMessageKill(result, (uint)sessionHandle));
            }
        }

        /// <summary>
        /// Gets the next backup in a query session.
        /// </summary>
        /// <param name="sessionHandle">Session handle.</param>
        /// <param name="dataBlock">Data configuration.</param>
        /// <returns>Result of the operation.</returns>
        internal static short GetNextQueryObject(TsmSessionHandle sessionHandle, ref DataBlk dataBlock)
        {
            ArgumentHelper.AssertNotNull(sessionHandle, "sessionHandle");

            short result = NativeMethods.TsmGetNextQueryObj((uint)sessionHandle, ref dataBlock);
            // The result is returned as well as checked, because callers decide from these
            // accepted codes whether to keep fetching.
            switch (result)
            {
                case 0:
                case 2200:
                case 121:
                case 2:
                    break;
                default:
                    throw new TsmGetNextQueryObjectException(NativeUtilities.GetErrorMessageKill(result, (uint)sessionHandle));
            }
            return result;
        }

        /// <summary>Starts a get data session.</summary>
        /// <param name="sessionHandle">Session handle.</param>
        /// <param name="mountWait">TRUE to wait if each required volume is busy; FALSE to return an error if a volume is busy.</param>
        /// <param name="getType">Type of get data operation.</param>
        /// <param name="getObjList">List of objects to be returned.</param>
        internal static void BeginGetData(
            TsmSessionHandle sessionHandle,
            byte mountWait,
            GetType getType,
            ref GetList getObjList)
        {
            ArgumentHelper.AssertNotNull(sessionHandle, "sessionHandle");

            short result = NativeMethods.TsmBeginGetData((uint)sessionHandle, mountWait, getType, ref getObjList);
            if (result != 0)
            {
                throw new TsmBeginGetDataException(NativeUtilities.GetErrorMessageKill(result, (uint)sessionHandle));
            }
        }

        /// <summary>Ends a get data session.</summary>
        /// <param name="sessionHandle">Session handle.</param>
        internal static void EndGetData(TsmSessionHandle sessionHandle)
        {
            ArgumentHelper.AssertNotNull(sessionHandle, "sessionHandle");

            short result = NativeMethods.TsmEndGetData((uint)sessionHandle);
            if (result != 0)
            {
                throw new TsmEndGetDataException(NativeUtilities.GetErrorMessageKill(result, (uint)sessionHandle));
            }
        }

        /// <summary>Gets the backup object with the given identification.</summary>
        /// <param name="sessionHandle">Session handle.</param>
        /// <param name="objId">Identification for the backup object.</param>
        /// <param name="dataBlock">Data for the object.</param>
        /// <returns>Success code of the native operation.</returns>
        internal static short GetObject(TsmSessionHandle sessionHandle, ref Struct64 objId, ref DataBlk dataBlock)
        {
            ArgumentHelper.AssertNotNull(sessionHandle, "sessionHandle");

            short result = NativeMethods.TsmGetObj((uint)sessionHandle, ref objId, ref dataBlock);
            // Result 2 gets its own exception type carrying the native message in Data.
            // InitializeForRead reads that message when no Id option is set.
            if (result == 2)
            {
                var except = new TsmObjectNotFoundException("No backup found with specified tsmid.");
                except.Data["TSMMessage"] = NativeUtilities.GetErrorMessageKill(result, (uint)sessionHandle);
                throw except;
            }
            switch (result)
            {
                case 0:
                case 121:
                case 2200:
                    break;
                default:
                    throw new TsmGetObjectException(NativeUtilities.GetErrorMessageKill(result, (uint)sessionHandle));
            }
            return result;
        }

        /// <summary>
        /// Ends a get data operation for a specific object.
        /// </summary>
        /// <param name="sessionHandle">Session handle.</param>
        internal static void EndGetObject(TsmSessionHandle sessionHandle)
        {
            ArgumentHelper.AssertNotNull(sessionHandle, "sessionHandle");

            short result = NativeMethods.TsmEndGetObj((uint)sessionHandle);
            if (result != 0)
            {
                throw new TsmEndGetObjectException(NativeUtilities.GetErrorMessageKill(result, (uint)sessionHandle));
            }
        }

        /// <summary>Gets data related to a get data operation.</summary>
        /// <param name="sessionHandle">Session handle.</param>
        /// <param name="dataBlock">Data configuration.</param>
        /// <returns>Success code of the native operation.</returns>
        internal static short GetData(TsmSessionHandle sessionHandle, ref DataBlk dataBlock)
        {
            ArgumentHelper.AssertNotNull(sessionHandle, "sessionHandle");

            short result = NativeMethods.TsmGetData((uint)sessionHandle, ref dataBlock);
            // The same three codes count as success here as in GetObject. The caller then relies
            // on numBytes, and zero bytes ends the read.
            switch (result)
            {
                case 0:
                case 121:
                case 2200:
                    break;
                default:
                    throw new TsmGetDataException(NativeUtilities.GetErrorMessageKill(result, (uint)sessionHandle));
            }
            return result;
        }

        /// <summary>Terminates a TSM session.</summary>
        /// <param name="sessionHandle">Session handle.</param>
        internal static void TerminateSession(TsmSessionHandle sessionHandle)
        {
            // A null handle is ignored, so terminating is harmless when no session was started.
            if (sessionHandle != null)
            {
                sessionHandle.Close();
            }
        }
    }

    /// <summary>
    /// Information about the TSM backup.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 8)]
    [Serializable]
    public struct QueryResponseBackupData
    {
        /// <summary>Name of the TSM object.</summary>
        public ObjectName objName;

        /// <summary>Version number of the TSM backup.</summary>
        public uint copyGroup;

        /// <summary>TSM object identification.</summary>
        public Struct64 objId;

        /// <summary>
        /// Either backup_object_type, TSM_ACTIVE, or TSM_INACTIVE.
        /// </summary>
        public byte objState;

        /// <summary>
        /// Date information.
        /// </summary>
        public TsmDate insDate;

        /// <summary>
        /// Initializes a new instance of the Tape.QueryResponseBackupData class
        /// </summary>
        /// <param name="objName">TSM object name.</param>
        /// <param name="copyGroup">Version number of the TSM backup.</param>
        /// <param name="objId">TSM object identifier.</param>
        /// <param name="objState">
        /// Either backup_object_type, TSM_ACTIVE, or TSM_INACTIVE.
        /// </param>
        /// <param name="insDate">Date information.</param>
        public QueryResponseBackupData(
            ObjectName objName,
            uint copyGroup,
            Struct64 objId,
            byte objState,
            TsmDate insDate)
        {
            // Fields are assigned in the order they are declared, which the sequential layout also
            // follows.
            this.objName = objName;
            this.copyGroup = copyGroup;
            this.objId = objId;
            this.objState = objState;
            this.insDate = insDate;
        }
    }
}
