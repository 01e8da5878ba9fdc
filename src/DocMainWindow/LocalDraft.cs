using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace brariNia
{
    /// <summary>ვიზიტის ჩანაწერის ლოკალური მონახაზი (%LOCALAPPDATA%\brariNia\drafts): ყოველი ცვლილება აქაც იწერება,
    /// რომ სინათლის ან პროგრამის გათიშვისას შევსება არ დაიკარგოს; სერვერზე შენახვის შემდეგ იშლება.</summary>
    public static class LocalDraft
    {
        static readonly Dictionary<string, string> _last = new();   // ბოლოს ჩაწერილი შიგთავსი (იგივეს აღარ ვწერთ)

        static string PathOf(long recordId, long patientUid) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "brariNia", "drafts",
                $"d{GalveLix.Auth.Uid}_r{recordId}_p{patientUid}.json");

        /// <summary>შენახული მონახაზი (ობიექტი, savedAt-ით) ან null.</summary>
        public static JsonElement? Load(long recordId, long patientUid)
        {
            try
            {
                string p = PathOf(recordId, patientUid);
                if (!File.Exists(p)) return null;
                using var doc = JsonDocument.Parse(File.ReadAllText(p));
                return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
            }
            catch { return null; }
        }

        /// <summary>მონახაზის სტრიქონული ველი; თუ არ არის — fallback.</summary>
        public static string Field(JsonElement draft, string key, string fallback) =>
            draft.ValueKind == JsonValueKind.Object && draft.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? fallback : fallback;

        /// <summary>ველების ჩაწერა (+ savedAt). უცვლელ შიგთავსს თავიდან არ წერს; ჯერ დროებით ფაილში, მერე ცვლის.</summary>
        public static void Save(long recordId, long patientUid, Dictionary<string, object?> fields)
        {
            if (recordId <= 0) return;
            try
            {
                string p = PathOf(recordId, patientUid);
                string content = JsonSerializer.Serialize(fields);
                if (_last.TryGetValue(p, out var prev) && prev == content && File.Exists(p)) return;
                var withTime = new Dictionary<string, object?>(fields) { ["savedAt"] = DateTime.Now.ToString("dd.MM.yyyy HH:mm") };
                Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                string tmp = p + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(withTime));
                File.Move(tmp, p, true);
                _last[p] = content;
            }
            catch { }
        }

        public static void Clear(long recordId, long patientUid)
        {
            try
            {
                string p = PathOf(recordId, patientUid);
                _last.Remove(p);
                if (File.Exists(p)) File.Delete(p);
            }
            catch { }
        }
    }
}
