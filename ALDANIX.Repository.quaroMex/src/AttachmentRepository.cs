/*
 * Saves attachment records while writing their file contents to disk under the cache location
 * rather than into the record. AddOrUpdate takes the bytes off the record, makes sure it has a
 * key, and writes the file into a per-key folder. It records the relative path in StorageLocation
 * and then saves the record without bytes. GetAttachmentFile reads the bytes back through that
 * stored path.
 */
using Hangfire;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Request;
using ALDANIX.Business.Settings;
using ALDANIX.Repository.quaroMex.Extensions;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ALDANIX.Repository.quaroMex
{
    public class AttachmentRepository : LiteDBRepository<AttachmentInfo>
    {
        DateTime UpdateStamp = DateTime.MinValue;
        protected override void AfterStartup()
        {
            this.AddIndex("AttachedToEntity", false, false);
            this.AddIndex("AttachedToKey", false, false);
        }
        protected override int PriorityOfSync { get { return 200; } }

        #region Index is reading data from byte array instead of file location
        public override AttachmentInfo AddOrUpdate(AttachmentInfo item)
        {
            AttachmentInfo result = item;
            // Null bytes (a change of the record alone) reach FixInfo as null and keep the stored file.
            byte[] attachmentContent = result.AttachmentFileBytes?.ToArray();
            result.AttachmentFileBytes = null;

            // The file is stored under the record's key, so a new record gets its key first.
            AssignNewKey(result);
            FixInfo(result, attachmentContent);
            // By this point the record carries no bytes, only the path of the written file.
            base.AddOrUpdate(result, true);

            return result;
        }

        public Task<byte[]> GetAttachmentFile(AttachmentInfo info)
        {
            // Reads the whole file synchronously and returns it as a completed task. A missing
            // file throws rather than returning empty bytes.
            return Task.FromResult(File.ReadAllBytes(Path.Combine(Settings.CacheLocation, info.StorageLocation)));
        }

        private void StoreAttachmentFile(AttachmentInfo info, byte[] bytes)
        {
            string storageLocation = Path.Combine(Settings.CacheLocation, "Attachment", info.Key);
            if (!Directory.Exists(storageLocation))
            {
                Directory.CreateDirectory(storageLocation);
            }

            // Taking only the file name keeps the write inside the key's folder. A null FileName
            // yields an empty name.
            string fileName = Path.GetFileName(info.FileName ?? "");
            string attachmentName = fileName;
            string newFile = Path.Combine(storageLocation, attachmentName);
            int i = 0;
            // Existing names are never overwritten. For example, if report.pdf exists, the new
            // file becomes (1) report.pdf, then (2) report.pdf, and so on.
            while (File.Exists(newFile))
            {
                i++;
                attachmentName = String.Format("({0}) {1}", i, fileName);
                newFile = Path.Combine(storageLocation, attachmentName);
            }

            File.WriteAllBytes(newFile, bytes);
            // The stored path is relative to the cache location, matching how GetAttachmentFile
            // combines it.
            info.StorageLocation = Path.Combine("Attachment", info.Key, attachmentName);
        }

        private void FixInfo(AttachmentInfo info, byte[] bytes)
        {
            // Null or empty bytes write nothing, so StorageLocation keeps its previous value.
            if (bytes != null && bytes.Length > 0) {
                StoreAttachmentFile(info, bytes);
            }

            info.AttachmentFileBytes = null;
        }
        #endregion

    }
}
