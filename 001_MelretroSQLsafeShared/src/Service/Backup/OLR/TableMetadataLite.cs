/*
 * Empty serializable type whose private constructor blocks creation from outside.
 */
using System;

namespace Melretro.SQLsafe.Shared.Service.Backup.OLR
{
    [Serializable]
    public class TableMetadataLite
    {
        private TableMetadataLite() { }
    }
}
