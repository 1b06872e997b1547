/*
 * Internal contract for stored data that can report whether it needs updating and refresh its
 * models.
 */
using Newtonsoft.Json.Linq;

namespace ALDANIX.Repository.quaroMex.DatabaseDrivers
{

    internal interface IUpdate
    {
        bool NeedsUpdated();
        string RefreshModels();
        string StorageFilePath { get; }
        string StorageLocation { get; }
        JObject First { get; }
    }

}
