using System;
using System.IO;
using Newtonsoft.Json;

namespace ALDANIX.Business
{
    /// <summary>JSON text of objects, in memory and in files.</summary>
    public static class JSON
    {
        public static string Serialize(object item) => JsonConvert.SerializeObject(item);

        public static T Deserialize<T>(string json) => string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<T>(json);

        public static void DumpToFile(string path, object item) => FileCache.DumpToFile(path, item);

        public static T LoadFromFile<T>(string path) => FileCache.LoadFromFile<T>(path);

        /// <summary>A deep copy of the object as another type, through its JSON.</summary>
        public static T CloneAs<T>(this object item) => item == null ? default : Deserialize<T>(Serialize(item));
    }

    /// <summary>Objects kept as JSON files.</summary>
    public static class FileCache
    {
        private static readonly object Locker = new object();

        public static string Serialize(object item) => JSON.Serialize(item);

        public static string SerializeJson(object item) => JSON.Serialize(item);

        public static T Deserialize<T>(string json) => JSON.Deserialize<T>(json);

        public static void DumpToFile(string path, object item)
        {
            lock (Locker)
            {
                var folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                File.WriteAllText(path, Serialize(item));
            }
        }

        /// <summary>The object kept in the file, or the type's default when there is no file.</summary>
        public static T LoadFromFile<T>(string path)
        {
            lock (Locker)
            {
                if (!File.Exists(path)) return default;
                return Deserialize<T>(File.ReadAllText(path));
            }
        }

        public static void DeleteFile(string path)
        {
            lock (Locker)
            {
                if (File.Exists(path)) File.Delete(path);
            }
        }
    }
}
