/*
 * Keeps pinned product ids in memory, loads them once when the class is first used, and rewrites
 * the file as a JSON array after every toggle.
 */
using Rennetor.Shared.Helpers;
using Newtonsoft.Json;

namespace Rennetor.Admin.Windows
{
    /// <summary>
    /// Local (admin-app only) store of pinned product ids, kept in its own JSON file.
    /// </summary>
    internal static class PinnedProductsStore
    {
        private static readonly string _path = Path.Combine(AppPaths.Admin, "pinned_products.json");
        /// <summary>
        /// Loaded on first static access; a missing, unreadable or unparsable file gives an empty
        /// set.
        /// </summary>
        private static HashSet<int> _ids = Load();

        private static HashSet<int> Load()
        {
            try
            {
                if (!File.Exists(_path)) return new HashSet<int>();
                var list = JsonConvert.DeserializeObject<List<int>>(File.ReadAllText(_path));
                return list != null ? new HashSet<int>(list) : new HashSet<int>();
            }
            catch { return new HashSet<int>(); }
        }

        /// <summary>
        /// Write errors are ignored, so the in-memory set can differ from the file until a later
        /// save succeeds.
        /// </summary>
        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonConvert.SerializeObject(new List<int>(_ids)));
            }
            catch { }
        }

        public static bool IsPinned(int productId) => _ids.Contains(productId);

        /// <summary>Toggles pin state; returns the new state (true = pinned).</summary>
        public static bool Toggle(int productId)
        {
            // The return value is read back from the set after saving.
            if (_ids.Contains(productId)) _ids.Remove(productId); else _ids.Add(productId);
            Save();
            return _ids.Contains(productId);
        }
    }
}
