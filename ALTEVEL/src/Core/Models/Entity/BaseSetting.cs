using System.Text.Json;

namespace ALTEVEL.Core.Models.Entity
{
    /// <summary>
    /// A setting kept as one JSON file. The JSON names are the [JsonPropertyName]s of the subclass.
    /// </summary>
    public class BaseSetting
    {
        private static readonly JsonSerializerOptions jsonOpt = new() { WriteIndented = true };

        /// <summary>
        /// A missing file gives the defaults. JSON that cannot be read throws JsonException.
        /// </summary>
        public static T Load<T>(string path) where T : BaseSetting, new()
        {
            if (!File.Exists(path))
            {
                return new T();
            }
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), jsonOpt) ?? new T();
        }

        public void Save(string path)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (dir is not null)
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(path, JsonSerializer.Serialize(this, GetType(), jsonOpt));
        }
    }
}
