using System.IO;
using ALDANIX.Business;
using ALDANIX.Business.Journals;
using ALDANIX.Business.Settings;

namespace ALDANIX.Repository.quaroMex
{
    /// <summary>
    /// Handles the logging of journal entries to the file system.
    /// </summary>
    public class Journalizer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Journalizer"/> class with necessary configuration settings.
        /// </summary>
        /// <param name="settings">Core settings containing configuration for file storage.</param>
        public Journalizer(CoreSettings settings)
        {
            Settings = settings;
            var journalLocation = Settings.JournalLocation;

            // Create the journal folder up front, since every later save writes straight into it
            // without checking that it exists.
            if (!Directory.Exists(journalLocation))
            {
                Directory.CreateDirectory(journalLocation);
            }
        }

        /// <summary>
        /// Gets or sets the core settings used for configuration.
        /// </summary>
        private CoreSettings Settings { get; set; }

        /// <summary>
        /// Logs a synchronization index entry to a file, optionally sending it to a client.
        /// </summary>
        /// <param name="item">The synchronization index item to log.</param>
        /// <param name="sendToClient">Flag indicating if the item should be sent to the client.</param>
        public void Add(SyncIndex item, bool sendToClient)
        {
            // An index entry only goes to disk when it is meant for the client; otherwise nothing
            // is written at all.
            if (sendToClient)
            {
                SaveJournal(item);
            }
        }

        /// <summary>
        /// Logs a synchronization record to a file and optionally sends it to a client.
        /// </summary>
        /// <param name="item">The synchronization record to log.</param>
        /// <param name="sendToClient">Flag indicating if the item should be sent to the client.</param>
        public void Add(SyncRecord item, bool sendToClient)
        {
            // Every record gets a database journal file, whether or not it also goes to the
            // client.
            SaveDBJournal(item);
            if (sendToClient)
            {
                SaveJournal(item);
            }
        }

        /// <summary>
        /// Saves a database journal entry to the file system.
        /// </summary>
        /// <param name="item">The synchronization record to save.</param>
        private void SaveDBJournal(SyncRecord item)
        {
            var journalLocation = Settings.JournalLocation;
            // The new GUID makes each file name unique, so two changes to the same title never
            // overwrite each other.
            var fileName = item.Title + "." + System.Guid.NewGuid().ToString() + ".DbItem";

            FileCache.DumpToFile(Path.Combine(journalLocation, fileName), item);
        }

        /// <summary>
        /// Saves a synchronization index entry to the file system.
        /// </summary>
        /// <param name="item">The synchronization index to save.</param>
        private void SaveJournal(SyncIndex item)
        {
            var journalLocation = Settings.JournalLocation;
            // The file name comes from the title alone, so a later journal with the same title
            // replaces the earlier file.
            var fileName = item.Title + ".journal";

            FileCache.DumpToFile(Path.Combine(journalLocation, fileName), item);
        }

        /// <summary>
        /// Saves a synchronization index entry indicating it has been successfully synchronized.
        /// </summary>
        /// <param name="item">The synchronization index item that has been synchronized.</param>
        private void SaveSyncedJournal(SyncIndex item)
        {
            var journalLocation = Settings.JournalLocation;
            // Same naming as the client journal but with a ".Synced" ending, so both files can sit
            // side by side for one title.
            var fileName = item.Title + ".Synced";

            FileCache.DumpToFile(Path.Combine(journalLocation, fileName), item);
        }
    }
}
