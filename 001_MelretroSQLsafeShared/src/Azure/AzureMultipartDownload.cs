/*
 * Downloads an Azure blob to a local file by fetching byte ranges on several background threads.
 * internalDownloadFile reads the blob's length, cuts it into parts of partSize bytes, creates the
 * output file at full length, and hands the parts out in turn to ThreadCount requests. Each thread
 * fetches its ranges with retries and writes each one at its own offset in the shared
 * _outputStream, with writes taken one at a time under a writer lock. The calling thread blocks
 * until every request is signaled, then closes the file. If any thread stored an exception, it
 * deletes the file and rethrows that exception; otherwise it returns the summed byte count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Diagnostics;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Linq;
using System.Linq.Expressions;

namespace Melretro.SQLsafe.Shared.Azure
{
    class AzureMultipartDownload
    {
        public TimeSpan Timeout;
        public int ThreadCount;
        public TimeSpan Elapsed;
        public int RetryCount;
        public TimeSpan RetryInterval;

        public AzureMultipartDownload()
        {
            this.Timeout = TimeSpan.FromSeconds(300);
            // The number of worker threads, and so of requests, comes from the registry setting.
            this.ThreadCount = RegistrySettings.BackupService.CloudThreads;
            this.RetryCount = 3;
            this.RetryInterval = TimeSpan.FromSeconds(1);
            _lastException = null;
        }

        public long DownloadFile(CloudBlobContainer container, string keyName, string filePath, long partSize)
        {
            Stopwatch clock = new Stopwatch();
            clock.Start();

            try
            {
                return internalDownloadFile(container, keyName, filePath, partSize);
            }
            catch
            {
                throw;
            }
            finally
            {
                // This runs on success and on failure, so Elapsed always reflects the last
                // attempt.
                clock.Stop();
                this.Elapsed = clock.Elapsed;
            }
        }

        private long internalDownloadFile(CloudBlobContainer container, string blobName, string filePath, long partSize)
        {
            long fileLength = GetFileLength(container, blobName);
            List<AzurePartFile> partFiles = new List<AzurePartFile>();

            // Example: with fileLength 10 and partSize 4 this yields parts 0–3 (4), 4–7 (4) and
            // 8–9 (2), because the last part is clipped to what remains.
            long current = 0;
            while (current < fileLength)
            {
                long copy = Math.Min(partSize, fileLength - current);
                AzurePartFile partFile = new AzurePartFile
                {
                    start = current,
                    end = current + copy - 1,
                    length = copy
                };
                partFiles.Add(partFile);
                current += copy;
            }

            FileInfo file = new FileInfo(filePath);
            Directory.CreateDirectory(file.DirectoryName);
            _outputStream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
            // Giving the file its full length up front lets each thread seek to any part's offset
            // and write parts in any order.
            _outputStream.SetLength(fileLength);

            CloudBlockBlob blobBase = container.GetBlockBlobReference(blobName);

            //create a restricted url for the download.  This will only be valid for 48 hours and only for file read permissions
            var policy = new SharedAccessBlobPolicy()
            {
                SharedAccessStartTime = DateTime.UtcNow.AddHours(-5),
				SharedAccessExpiryTime = DateTime.UtcNow.AddHours(48),
                Permissions = SharedAccessBlobPermissions.Read
            };
            var sas = blobBase.GetSharedAccessSignature(policy);
            var blobUrl = String.Format(CultureInfo.InvariantCulture, "{0}{1}", blobBase.Uri, sas);

            // Building the blob from the signed URL means worker requests are authorized by the
            // read-only signature in the query string rather than by the container's credentials.
            CloudBlockBlob blob = new CloudBlockBlob(new System.Uri(blobUrl));

            List<AzureMultipartDownloadRequest> requests = new List<AzureMultipartDownloadRequest>();
            for (int i = 0; i < ThreadCount; i++)
            {
                AzureMultipartDownloadRequest threadReq = new AzureMultipartDownloadRequest();
                threadReq.Blob = blob;
                requests.Add(threadReq);
            }

            // Parts are dealt round robin: with 3 parts and 2 threads, request 0 gets parts 0 and
            // 2 and request 1 gets part 1.
            for (int i = 0; i < partFiles.Count; i++)
            {
                int index = i % ThreadCount;
                requests[index].PartFiles.Add(partFiles[i]);
            }

            // These fields are shared by all worker threads, so they are reset before any thread
            // starts.
            _bytesDownload = 0;
            _lastException = null;

            List<WaitHandle> waitHandles = new List<WaitHandle>();

            for (int i = 0; i < ThreadCount; i++)
            {
                Thread thread = new Thread(GetObject);
                thread.IsBackground = true; // Don't allow this thread to keep application running
                waitHandles.Add(requests[i].WaitHandle);
                thread.Start(requests[i]);
            }

            // Wait until everything is signaled
            WaitHandle.WaitAll(waitHandles.ToArray());

            // Close the file
            if (_outputStream != null)
            {
                _outputStream.Close();
            }

            // Only one exception survives, since each failing thread overwrites _lastException.
            // The partial file is removed before it is rethrown.
            if (_lastException != null)
            {
                File.Delete(filePath);
                throw _lastException;
            }

            return _bytesDownload;
        }

        private long GetFileLength(CloudBlobContainer container, string blobName)
        {
            CloudBlob blob = container.GetBlobReference(blobName);

            if (blob.Exists())
            {
                blob.FetchAttributes();
                return blob.Properties.Length;
            }
            else
            {
                // This is thrown before any local file or directory is created.
                throw new Exception("Blob doesn't exist");
            }
        }

        /// <summary>
        /// This is the worker thread's entry point. It stops before its next part once any thread
        /// has recorded a failure. It signals its wait handle in finally, so WaitAll returns even
        /// when this thread fails.
        /// </summary>
        private void GetObject(object param)
        {
            AzureMultipartDownloadRequest request = (AzureMultipartDownloadRequest)param;
            try
            {
                CloudBlob blob = request.Blob;

                foreach (AzurePartFile partFile in request.PartFiles)
                {
                    GetObject(blob, partFile.start, partFile.length, this.RetryCount, this.RetryInterval);

                    if (_lastException != null)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _lastException = ex;
            }
            finally
            {
                request.SignalWaitHandle();
            }
        }

        /// <summary>
        /// The range is tried up to retryCount times, sleeping retryInterval after each failure; a
        /// success breaks out and clears the error. If every attempt fails, the last exception is
        /// thrown. If retryCount is zero, nothing is downloaded and nothing is thrown.
        /// </summary>
        private void GetObject(CloudBlob blob, long start, long length, int retryCount, TimeSpan retryInterval)
        {
            Exception lastException = null;
            
            for (int i = 0; i < retryCount; i++)
            {
                try
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        blob.DownloadRangeToStream(stream, start, length);

                        if (stream != null)
                        {
                            long wrote = WriteStream(stream, _outputStream, start, length);
                            // Several threads add to the total, so the addition is atomic.
                            System.Threading.Interlocked.Add(ref _bytesDownload, wrote);
                        }
                    }

                    lastException = null;
                }
                catch (Exception exception)
                {
                    lastException = exception;
                    Thread.Sleep(retryInterval);
                    continue;
                }

                break;
            }

            if (lastException != null)
            {
                throw lastException;
            }
        }

        /// <summary>
        /// The whole range is copied into a buffer of exactly length bytes, and the returned count
        /// is the bytes read from the memory stream.
        /// </summary>
        private long WriteStream(Stream responseStream, Stream output, long start, long length)
        {
            byte[] buffer = new byte[length];
            // DownloadRangeToStream leaves the position at the end, so the stream is rewound
            // before reading.
            responseStream.Seek(0, SeekOrigin.Begin);
            int size = 0;
            int read = 0;
            int remaining = buffer.Length;
            while ((read = responseStream.Read(buffer, 0, Convert.ToInt32(length))) > 0)
            {
                size += read;
                remaining -= read;
            }

            // Seek and Write share the stream's single position, so they must run together under
            // the lock; -1 waits without a timeout.
            _readerWriterLock.AcquireWriterLock(-1);
            try
            {
                output.Seek(start, SeekOrigin.Begin);
                output.Write(buffer, 0, buffer.Length);
            }
            finally
            {
                _readerWriterLock.ReleaseWriterLock();
            }

            return size;
        }

        private System.Threading.ReaderWriterLock _readerWriterLock = new System.Threading.ReaderWriterLock();
        private Exception _lastException;
        private long _bytesDownload;
        private FileStream _outputStream;
    }
}
