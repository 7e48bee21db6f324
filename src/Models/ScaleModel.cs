/*
 * Loads the preset scales, scale-spectrum marks and landmark lengths from scales.json with lenient
 * System.Text.Json options. A built-in fallback set is used when the file is missing, cannot be
 * read or parsed, deserializes to null, or lists no presets. Each item carries text keys rather
 * than display text, paired with a scale denominator N or a length in metres.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

// ============================================================
// 数据层：scales.json 加载（预设尺 / 比例尺谱 / 地标）
// ============================================================

namespace QuabeTec.ScaleCalculator
{
    /// <summary>常用比例预设：N + 文案键（表格里显示 1 : N）。</summary>
    public sealed class PresetItem
    {
        public double N { get; set; }
        public string NameKey { get; set; } = "";
        public string NoteKey { get; set; } = "";
    }

    /// <summary>比例尺谱刻度。</summary>
    public sealed class SpectrumItem
    {
        public double N { get; set; }
        public string LabelKey { get; set; } = "";
        public string ScopeKey { get; set; } = "";
    }

    /// <summary>地标参照：实际长度（米）。</summary>
    public sealed class LandmarkItem
    {
        public string NameKey { get; set; } = "";
        /// <summary>
        /// Stored in metres, unlike the centimetres used in ScaleState: a 400 m track at N = 10000
        /// is 40000 cm / 10000 = 4 map cm.
        /// </summary>
        public double Meters { get; set; }
    }

    public sealed class ScaleData
    {
        /// <summary>
        /// The initializers leave empty lists when the JSON omits a section.
        /// </summary>
        public List<PresetItem> Presets { get; set; } = new();
        public List<SpectrumItem> Spectrum { get; set; } = new();
        public List<LandmarkItem> Landmarks { get; set; } = new();

        /// <summary>
        /// Property names match regardless of case, comments and trailing commas are tolerated, and
        /// numbers may also be written as quoted strings such as "100000".
        /// </summary>
        private static readonly JsonSerializerOptions Opts = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        };

        public static ScaleData Load(string dataDir)
        {
            string path = Path.Combine(dataDir, "scales.json");
            // A missing file falls back without logging anything.
            if (!File.Exists(path)) return Fallback();
            try
            {
                var d = JsonSerializer.Deserialize<ScaleData>(File.ReadAllText(path), Opts);
                // Only Presets is checked; a file with presets but no spectrum or landmarks is
                // returned with those lists empty.
                if (d is null || d.Presets.Count == 0) return Fallback();
                return d;
            }
            catch (Exception ex)
            {
                // Read and parse errors are reported to standard error, and the built-in data is
                // returned instead of the exception propagating.
                Console.Error.WriteLine("[scale-calculator] 读取 scales.json 失败: " + ex.Message);
                return Fallback();
            }
        }

        /// <summary>
        /// Each call builds a new instance, so changes a caller makes to the returned lists do not
        /// carry over to the next fallback.
        /// </summary>
        private static ScaleData Fallback()
        {
            return new ScaleData
            {
                Presets =
                {
                    new PresetItem { N = 10000,     NameKey = "preset.campus",   NoteKey = "preset.campusNote" },
                    new PresetItem { N = 50000,     NameKey = "preset.town",     NoteKey = "preset.townNote" },
                    new PresetItem { N = 250000,    NameKey = "preset.city",     NoteKey = "preset.cityNote" },
                    new PresetItem { N = 1000000,   NameKey = "preset.province", NoteKey = "preset.provinceNote" },
                    new PresetItem { N = 10000000,  NameKey = "preset.china",    NoteKey = "preset.chinaNote" },
                    new PresetItem { N = 100000000, NameKey = "preset.world",    NoteKey = "preset.worldNote" },
                },
                Spectrum =
                {
                    new SpectrumItem { N = 10000,     LabelKey = "spec.campus", ScopeKey = "spec.campusScope" },
                    new SpectrumItem { N = 250000,    LabelKey = "spec.city",   ScopeKey = "spec.cityScope" },
                    new SpectrumItem { N = 10000000,  LabelKey = "spec.china",  ScopeKey = "spec.chinaScope" },
                    new SpectrumItem { N = 100000000, LabelKey = "spec.world",  ScopeKey = "spec.worldScope" },
                },
                Landmarks =
                {
                    new LandmarkItem { NameKey = "lm.classroom",        Meters = 10 },
                    new LandmarkItem { NameKey = "lm.track",            Meters = 400 },
                    new LandmarkItem { NameKey = "lm.marathon",         Meters = 42195 },
                    new LandmarkItem { NameKey = "lm.beijingShanghai",  Meters = 1080000 },
                    new LandmarkItem { NameKey = "lm.equator",          Meters = 40000000 },
                },
            };
        }
    }
}
