/*
 * Holds the current light/dark theme and persists it under the "theme" key of ui-settings.json
 * through SettingsStore. Load reads the file from the settings folder. Save writes there and, if
 * that fails, into a settings-mirror folder beside the application. Both report their outcome
 * through LastSettingsPath, LastError and Mirrored, which each call resets first.
 */
using System;
using System.IO;

namespace TelsaTro.AppCore
{
    /// <summary>主题（light/dark）状态，读写 ui-settings.json 中的 "theme" 键。默认 light。</summary>
    public static class ThemeState
    {
        public const string Key = "theme";
        /// <summary>The version the user sees.</summary>
        public const string Version = "3.0.7";
        public const string NativeUiDirName = "chen-galnofen-native-ui";

        static string current = "light";
        public static string LastSettingsPath = "";  // 保存成功后写入的 JSON 绝对路径
        public static string LastError = "";         // 最近一次保存/加载异常说明（成功置空）
        public static bool Mirrored = false;         // 主路径失败而成功写到应用目录 settings-mirror
        public static string Current
        {
            get { return current; }
            // Any value other than "dark", null included, becomes "light".
            set { current = value == "dark" ? "dark" : "light"; }
        }

        public static bool IsDark { get { return current == "dark"; } }

        public static string Toggle()
        {
            Current = IsDark ? "light" : "dark";
            return Current;
        }

        public static string SettingsDir()
        {
            string custom = Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR");
            // A non-empty TALROLOR_UI_SETTINGS_DIR replaces the default folder under the roaming
            // application data folder.
            if (!string.IsNullOrEmpty(custom)) return custom;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), NativeUiDirName);
        }

        /// <summary>启动期从 JSON 同步加载；失败即兜底。</summary>
        public static string Load()
        {
            LastError = ""; Mirrored = false;
            try
            {
                var store = new SettingsStore(SettingsDir());
                string v = store.GetString(Key);
                // A missing or unrecognised stored value keeps the current theme rather than
                // resetting it.
                if (v == "dark" || v == "light") current = v;
                LastSettingsPath = Path.Combine(store.BaseDir, "ui-settings.json");
            }
            catch (Exception e) { LastError = e.GetType().Name + ": " + e.Message; }
            return Current;
        }

        /// <summary>保存后返回 JSON 绝对路径表示成功（LastSettingsPath 同值）；null = 主路径与镜像均失败（LastError 写明原因）。</summary>
        public static string Save()
        {
            LastError = ""; Mirrored = false; LastSettingsPath = "";
            try
            {
                // The store loads the existing file first, so other keys in ui-settings.json
                // survive this save.
                var store = new SettingsStore(SettingsDir());
                store.Set(Key, Current);
                store.Save();
                LastSettingsPath = Path.Combine(store.BaseDir, "ui-settings.json");
                // Success requires the file to exist after saving; otherwise execution falls
                // through to the mirror even without an exception.
                if (File.Exists(LastSettingsPath)) return LastSettingsPath;
            }
            catch (Exception e) { LastError = e.GetType().Name + ": " + e.Message; }
            // 主路径失败 → 兜底写到应用目录 settings-mirror，并标 Mirrored。
            try
            {
                string dir = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "settings-mirror");
                var m = new SettingsStore(dir);
                m.Set(Key, Current); m.Save();
                // Reached only after the mirror save returned without throwing; LastError still
                // keeps any primary-path error.
                Mirrored = true;
                LastSettingsPath = Path.Combine(dir, "ui-settings.json");
                return LastSettingsPath;
            }
            catch (Exception e) { LastError = (LastError.Length > 0 ? LastError + "；" : "") + "镜像: " + e.GetType().Name + " " + e.Message; }
            return null;
        }
    }
}
