using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALTEVEL.Core.Models.Infrastructure
{
    /// <summary>
    /// 管理ポータル (AOC) の接続先設定。プログラムと同じフォルダの aocsetting.json から読む。
    /// </summary>
    public class AocSetting
    {
        public const string FileName = "aocsetting.json";

        /// <summary>
        /// The portal's base address; every portal request and sign-in page is relative to it.
        /// </summary>
        [JsonPropertyName("base_address")]
        public string BaseAddress { get; set; } = string.Empty;

        /// <summary>
        /// Reads the settings file; without a path, the one beside the program.
        /// </summary>
        public static AocSetting Load(string? path = null)
        {
            path ??= Path.Combine(AppContext.BaseDirectory, FileName);
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<AocSetting>(stream) ?? throw new InvalidDataException("Empty setting file. path:" + path);
        }
    }
}
