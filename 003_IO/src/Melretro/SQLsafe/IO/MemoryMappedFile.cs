/*
 * Holds a file handle and a mapping handle, storing the starting size and calling Extend when
 * constructed; disposal closes the mapping handle before the file handle and ignores any exception
 * from either close.
 */
using System;

using Microsoft.Win32.SafeHandles;

namespace Melretro.SQLsafe.IO {
    public partial class MemoryMappedFile : IDisposable {
        string                  fileName;
        SafeFileHandle          fileHandle;
        SafeFileHandle          mapHandle;
        long                    initialSize;
        long                    size;
        uint                    granularity;

        public MemoryMappedFile(SafeFileHandle fileHandle, long initialSize) {
            this.fileHandle     = fileHandle;
            this.initialSize    = initialSize;
            granularity         = 0u;
            // Extend runs only after the file handle, initial size and zero granularity are
            // stored, so those fields are already set when it runs.
            Extend(initialSize);

            if (Melretro.SQLsafe.Shared.Logger.IsEnabled(Melretro.SQLsafe.Shared.DebugFlag.Backup_Destination))
                Melretro.SQLsafe.Shared.Logger.DebugFormat("MemoryMappedFile(initialSize={0})", initialSize);
        }

        public static MemoryMappedFile Create(string fileName, long initialSize) {
            return MemoryMappedFile.Create(fileName, initialSize, false);
        }

        private void ReleaseOnFinalize() {
            DisposeUnmanaged();
        }

        private void DisposeUnmanaged() {
            if (mapHandle != null) {
                // Each close sits in its own try, so a failure on the mapping handle still lets
                // the file handle close.
                try {
                    mapHandle.Close();
                }
                catch (System.Exception) {
                }
            }
            if (fileHandle != null) {
                try {
                    fileHandle.Close();
                }
                catch (System.Exception) {
                }
            }
        } 

        protected virtual void Dispose(bool disposing) {
            // Both branches call DisposeUnmanaged, so disposing true and false release the same
            // two handles.
            if (disposing) {
                DisposeUnmanaged();
            }
            else {
                DisposeUnmanaged();
            }
        }

        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        } 
    }
}
