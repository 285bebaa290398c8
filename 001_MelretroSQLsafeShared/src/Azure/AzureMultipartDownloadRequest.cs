/*
 * Holds one worker thread's work: the blob to read, the parts assigned to it, and an event the
 * thread sets when it finishes so the downloader can wait on all threads.
 */
using System.Collections.Generic;
using System.Threading;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Melretro.SQLsafe.Shared.Azure
{
    public class AzureMultipartDownloadRequest
    {
        private CloudBlob _blob;
        public CloudBlob Blob
        {
            get
            {
                return _blob;
            }
            set
            {
                _blob = value;
            }
        }

        public WaitHandle WaitHandle
        {
            get
            {
                return _waitHandle;
            }
        }

        public List<AzurePartFile> PartFiles
        {
            get
            {
                return _partFiles;
            }
        }
        
        // Called by the Thread that runs GetObject when finished
        internal void SignalWaitHandle()
        {
            _waitHandle.Set();
        }

        /// <summary>
        /// The event starts unsignaled, so waiting on it blocks until SignalWaitHandle is called.
        /// </summary>
        private AutoResetEvent _waitHandle = new AutoResetEvent(false);
        private List<AzurePartFile> _partFiles = new List<AzurePartFile>();
    }
}
