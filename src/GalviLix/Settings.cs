/*
 * Keeps a string map loaded once from settings.json under the local application data folder, while
 * the LastApiHost setter rewrites the whole file. Read or write failures are swallowed, leaving an
 * empty map or a change held only in memory.
 */
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace GalviLix
{
    /// <summary>Último host que funcionou (fallback de lançamento). Só pista — o host se descobre em runtime.</summary>
    public sealed class Settings
    {
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalviLix");
        private static readonly string SettingsFile = Path.Combine(Dir, "settings.json");
        private Dictionary<string, string> _kv = new Dictionary<string, string>();

        public Settings()
        {
            try
            {
                // A file holding JSON null yields an empty map.
                if (File.Exists(SettingsFile))
                    _kv = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsFile)) ?? new Dictionary<string, string>();
            }
            catch { _kv = new Dictionary<string, string>(); }
        }

        /// <summary>Gateway do AP próprio do pedal ("apHost"); só leitura.</summary>
        public string ApHost => _kv.TryGetValue("apHost", out var v) ? v : "http://192.168.4.1";

        public string LastApiHost
        {
            get => _kv.TryGetValue("lastApiHost", out var v) ? v : null;
            set
            {
                // Assigning null removes the key instead of storing null.
                if (value == null) _kv.Remove("lastApiHost"); else _kv["lastApiHost"] = value;
                // The whole map, including any apHost entry, is written on every assignment.
                try { Directory.CreateDirectory(Dir); File.WriteAllText(SettingsFile, JsonSerializer.Serialize(_kv)); } catch { }
            }
        }
    }
}
