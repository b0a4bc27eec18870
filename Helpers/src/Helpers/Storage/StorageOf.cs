using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Helpers.Storage
{
    /// <summary>A list of T kept as JSON in one file.</summary>
    public class StorageOf<T>
    {
        private readonly object _lock = new object();
        private string _path;

        /// <summary>What the file holds; null when nothing is stored yet.</summary>
        public List<T> Collection { get; private set; }

        /// <summary>Binds the storage to the file and reads it when it exists.</summary>
        public void Load(string path)
        {
            lock (_lock)
            {
                _path = path;
                Collection = File.Exists(path) ? JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(path)) : null;
            }
        }

        /// <summary>Writes the list to the bound file, creating its folder.</summary>
        public void Save(List<T> collection)
        {
            lock (_lock)
            {
                Collection = collection;
                if (string.IsNullOrEmpty(_path)) return;
                var folder = Path.GetDirectoryName(Path.GetFullPath(_path));
                Directory.CreateDirectory(folder);
                var temp = _path + ".tmp";
                File.WriteAllText(temp, JsonConvert.SerializeObject(collection, Formatting.Indented));
                File.Move(temp, _path, true);
            }
        }
    }
}
