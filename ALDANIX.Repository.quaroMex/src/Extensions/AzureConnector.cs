/*
 * Reads, appends to and hands out short-lived download links for append blobs in one Azure Blob
 * Storage container named "default", opened from the connection string in
 * ReportingSettings.ReportStorageLocation. The constructor makes sure the container exists, so
 * later calls assume it is there. Every public method turns a path into an append-blob reference,
 * with a null path becoming the empty string.
 */
using ALDANIX.Business.Settings;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.IO;
using System.Threading.Tasks;

namespace ALDANIX.Repository.quaroMex.Extensions
{
    internal class AzureConnector
    {
        private ReportingSettings Settings { get; }
        private CloudBlobClient _blobClient;
        private CloudBlobContainer _container;
        private CloudStorageAccount _storageAccount;
        private const string CONTAINERNAME = "default";

        public AzureConnector(ReportingSettings settings)
        {
            Settings = settings;
            // Parse throws if the setting is not a valid storage connection string, so
            // construction fails before any blob call.
            _storageAccount = CloudStorageAccount.Parse(settings.ReportStorageLocation);
            _blobClient = _storageAccount.CreateCloudBlobClient();
            this._container = _blobClient.GetContainerReference(CONTAINERNAME);
             // Blocks on the network call, so building this class waits until the container is
             // checked or created.
             _container.CreateIfNotExistsAsync().GetAwaiter().GetResult();
        }

        public async Task<string> GetTempAccessUrl(string filePath, string friendlyName)
        {
            CloudAppendBlob report = _container.GetAppendBlobReference(filePath ?? string.Empty);
            return await GetBlobSasUri(this._container.GetAppendBlobReference(filePath ?? string.Empty), friendlyName);
        }

        public async Task<byte[]> DownloadFile(string filePath)
        {
            CloudAppendBlob blob = _container.GetAppendBlobReference(filePath ?? string.Empty);
            // A missing blob gives null rather than an empty array, so callers must check for
            // null.
            if (blob.ExistsAsync().GetAwaiter().GetResult())
            {
                using var ms = new MemoryStream();
                await blob.DownloadToStreamAsync(ms);
                return ms.ToArray();
            }
            return null;
        }

        #region Static Helpers

        private static async Task<string> GetBlobSasUri(CloudAppendBlob appendBlob, string friendlyName)
        {
            // The token is read-only and valid over a ten-minute window, from five minutes before
            // now to five minutes after.
            SharedAccessBlobPolicy adHocSAS = new SharedAccessBlobPolicy()
            {
                SharedAccessStartTime = DateTime.UtcNow.AddMinutes(-5),
                SharedAccessExpiryTime = DateTime.UtcNow.AddMinutes(5),
                Permissions = SharedAccessBlobPermissions.Read
            };
            // Makes the browser save the download as an attachment named friendlyName instead of
            // using the blob path.
            SharedAccessBlobHeaders blobHeaders = new SharedAccessBlobHeaders()
            {
                ContentDisposition = "attachment; filename=" + friendlyName
            };
            var sasBlobToken = await Task.FromResult(appendBlob.GetSharedAccessSignature(adHocSAS, blobHeaders));
            // The SDK's signature string starts with "?", so plain concatenation forms a complete
            // signed URL.
            return appendBlob.Uri?.ToString() + sasBlobToken;
        }

        /// <summary>
        /// Grants write and list rights on the whole container for 24 hours; with no start time
        /// set, the token is valid at once.
        /// </summary>
        private string GetContainerSasUri(CloudBlobContainer container)
        {
            SharedAccessBlobPolicy adHocSAS = new SharedAccessBlobPolicy()
            {
                SharedAccessExpiryTime = DateTime.UtcNow.AddHours(24),
                Permissions = SharedAccessBlobPermissions.Write | SharedAccessBlobPermissions.List
            };
            string sasContainerToken = container.GetSharedAccessSignature(adHocSAS);
            return container.Uri?.ToString() + sasContainerToken;
        }
        #endregion

        public async Task<bool> AppendFile(byte[] fileBytes, string filePath)
        {
            CloudAppendBlob appendBlob = _container.GetAppendBlobReference(filePath ?? string.Empty);
            // CreateOrReplaceAsync would empty an existing blob, so it runs only when the blob is
            // missing and later calls keep appending to it.
            if (!appendBlob.ExistsAsync().GetAwaiter().GetResult())
            {
                await appendBlob.CreateOrReplaceAsync();
            }
            await appendBlob.AppendFromByteArrayAsync(fileBytes, 0, fileBytes.Length);
            return true;
        }
    }

}
