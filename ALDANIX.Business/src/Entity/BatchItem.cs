using System;
using System.Collections.Generic;

namespace ALDANIX.Business.Entity
{
    /// <summary>
    /// One record of a submitted batch, queued to be saved on its own. Plain data, so the job
    /// queue can store it as JSON.
    /// </summary>
    public class BatchItem
    {
        /// <summary>Unique per item.</summary>
        public string Key { get; set; }
        public string BatchKey { get; set; }
        public UserInfo User { get; set; }
        public FormModelInfo Model { get; set; }
        /// <summary>The record's field values.</summary>
        public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
        /// <summary>Set when the record is saved, to find it again.</summary>
        public string QueueId { get; set; }
        public int TotalNumberInBatch { get; set; }
        /// <summary>The item's number in the batch, e.g. "007".</summary>
        public string Log { get; set; }

        public static BatchItem CreateItem(string batchKey, UserInfo user, FormModelInfo model, Dictionary<string, object> data)
        {
            return new BatchItem
            {
                Key = Guid.NewGuid().ToString().ToUpper(),
                BatchKey = batchKey,
                User = user,
                Model = model,
                Data = data ?? new Dictionary<string, object>()
            };
        }
    }
}
