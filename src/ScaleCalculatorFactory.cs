/*
 * Loads scale presets, landmarks and a merged text table, then builds the calculator view from
 * them. Prepare loads both and reports progress. CreateView reloads whichever is still null, so it
 * also works if Prepare was skipped or Dispose ran. Text starts from the built-in Chinese strings,
 * takes the built-in English strings for languages beginning with "en", and then takes JSON files
 * from the data directory's i18n folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GC.ModelSdk;

namespace QuabeTec.ScaleCalculator;

public sealed class ScaleCalculatorFactory : IModelFactory
{
    public int ApiVersion => 1;
    /// <summary>
    /// Each call returns a new runtime with nothing loaded yet.
    /// </summary>
    public IModelRuntime Create() => new ScaleCalculatorRuntime();
}

public sealed class ScaleCalculatorRuntime : IModelRuntime
{
    private ScaleData? _data;
    private Dictionary<string, string>? _texts;

    public void Prepare(IModelContext context)
    {
        context.ReportProgress(0.1, "载入预设数据");
        _data = ScaleData.Load(context.DataDirectory);

        context.ReportProgress(0.55, "载入语言包");
        _texts = LoadTexts(context.DataDirectory, context.Language);

        context.ReportProgress(0.9, "准备界面");
        context.Log($"[scale-calculator] 语言 {context.Language}，" +
                    $"预设 {_data.Presets.Count} 档 / 地标 {_data.Landmarks.Count} 个");
    }

    public Avalonia.Controls.Control CreateView(IModelContext context)
    {
        context.ReportProgress(0.96, "构建界面");

        // Lazy fallback: loads data here when Prepare has not filled the fields.
        if (_data == null) _data = ScaleData.Load(context.DataDirectory);
        if (_texts == null) _texts = LoadTexts(context.DataDirectory, context.Language);

        var view = new ScaleCalculatorView(_data, _texts, context.Language);

        context.ReportProgress(1.0, "准备就绪");
        return view;
    }

    public void Dispose()
    {
        _data = null;
        _texts = null;
        System.GC.SuppressFinalize(this);
    }

    // ─────────────────────── 语言包 ───────────────────────
    private static Dictionary<string, string> LoadTexts(string dataDir, string language)
    {
        // Copies the built-in Chinese table so later overlays leave the shared defaults unchanged,
        // and any key no later layer supplies keeps its Chinese text.
        var merged = new Dictionary<string, string>(DefaultTexts.Zh);

        // 英文以内置为基底叠加
        bool isEn = language.StartsWith("en", StringComparison.OrdinalIgnoreCase);
        if (isEn)
            foreach (var kv in DefaultTexts.En) merged[kv.Key] = kv.Value;

        // 磁盘覆盖
        Overlay(Path.Combine(dataDir, "i18n", "zh-CN.json"), merged);
        // zh-CN.json is always applied first, then one language file; for example "en-US" reads
        // en.json, not en-US.json.
        if (isEn) Overlay(Path.Combine(dataDir, "i18n", "en.json"), merged);
        else      Overlay(Path.Combine(dataDir, "i18n", language + ".json"), merged);

        return merged;
    }

    private static void Overlay(string path, Dictionary<string, string> target)
    {
        // A missing file is skipped, and a read or parse failure is only logged, leaving the table
        // as it was.
        if (!File.Exists(path)) return;
        try
        {
            var text = File.ReadAllText(path);
            var loaded = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(text,
                new System.Text.Json.JsonSerializerOptions
                {
                    ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                });
            if (loaded == null) return;
            // Keys from the file overwrite existing entries.
            foreach (var kv in loaded) target[kv.Key] = kv.Value;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[scale-calculator] 语言包读取失败 {path}: {ex.Message}");
        }
    }
}
