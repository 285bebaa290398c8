using System;

namespace Core.BackupInfo
{
    /// <summary>
    /// Options for removing a virtual database; both default to false, so maps are kept and removal
    /// fails if connections exist.
    /// </summary>
    [Serializable()]
    public class VirtualDatabaseActionOptions : ICloneable
    {
        bool _deleteMaps;               // When removing the VDB delete the VDB map file(VDBEntry.Filename) - default to NOT deleting the maps
        bool _closeConnections;         // When removing the VDB force all connections to be closed - default to not closing any connections

        // Delete the underlying map file(s) when the VDB is removed
        //  INPUT: True conveys wishes to delete the map(s), False wants the map(s) to remain after VDB removal
        //  RETURN: The current mode for how the map(s) are to be handled when the VDB is removed
        public bool DeleteMaps
        {
            get
            {
                return _deleteMaps;
            }
            set
            {
                _deleteMaps = value;
            }
        }

        // Force close any existing connections when the VDB is removed
        //  INPUT: True conveys wishes to close the connection(s), False wants the VDB removal to fail if there are existing connections
        public bool CloseConnections
        {
            get
            {
                return _closeConnections;
            }
            set
            {
                _closeConnections = value;
            }
        }


        #region ICloneable Members

        /// <summary>
        /// Both fields are value types, so a memberwise copy is fully independent of the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        #endregion
    }
}
