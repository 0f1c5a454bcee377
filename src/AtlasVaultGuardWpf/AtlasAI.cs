/*
 * Keeps a key-value memory in one JSON file under the user's roaming application data, shared by
 * every program using this class, and adds it to AI chat requests. Keys are prefixed with the
 * caller's app id, so each program writes its own entries but can read others' through RecallFrom
 * and CrossAppSummary. Every call reloads the whole file and every write saves it back. Initialize
 * should run first, or entries are stored under the default prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using AtlasPlatform;

namespace AtlasVaultGuardWpf
{
    public static class AtlasAI
    {
        private static string _appId = "atlas";
        private static string _licKey = "";
        /// <summary>
        /// The folder does not depend on the app id, which is what lets separate programs share one
        /// file.
        /// </summary>
        private static readonly string MemDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RenreTor", "Atlas");

        public static void Initialize(string appId)
        {
            _appId = appId;
            // Sets the process-wide protocol to TLS 1.2 before any chat request is sent.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            EnsureDir();
            Remember("lastSeen", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        }

        public static void SetLicense(string key) { _licKey = key ?? ""; }

        public static AiChatReply Ask(string licKey, string message, string appContext)
        {
            string ctx = appContext ?? "";
            // Memory from every app goes under a header line as extra context; when memory is
            // empty the context passes unchanged.
            string global = CrossAppSummary();
            if (!string.IsNullOrEmpty(global))
                ctx = ctx + "\n\n[ATLAS Memory — ข้อมูลจากทุกโปรแกรม]\n" + global;
            return AtlasApiService.AskAtlasAi(licKey, message, ctx);
        }

        public static void Remember(string key, string value)
        {
            var mem = Load();
            // The prefix keeps programs' keys apart; an existing key is overwritten.
            mem[_appId + "." + key] = value;
            Save(mem);
        }

        public static string Recall(string key)
        {
            var mem = Load();
            string k = _appId + "." + key;
            // A missing key and a stored empty string both return "".
            return mem.ContainsKey(k) ? mem[k] : "";
        }

        public static string RecallFrom(string appId, string key)
        {
            var mem = Load();
            string k = appId + "." + key;
            return mem.ContainsKey(k) ? mem[k] : "";
        }

        public static void Forget(string key)
        {
            var mem = Load();
            mem.Remove(_appId + "." + key);
            Save(mem);
        }

        public static Dictionary<string, string> GetAllMemory() { return Load(); }

        public static string CrossAppSummary()
        {
            var mem = Load();
            if (mem.Count == 0) return "";
            var sb = new StringBuilder();
            foreach (var kv in mem)
                if (!kv.Key.Contains(".evt."))
                    sb.AppendLine(kv.Key + ": " + kv.Value);
            return sb.ToString().Trim();
        }

        public static void LogEvent(string name, string detail)
        {
            // The stamp has minute precision, so two events with the same name in one minute share
            // a key and the later one wins.
            string stamp = DateTime.Now.ToString("yyyyMMddHHmm");
            // Null becomes ""; a 120-character detail keeps its first 80.
            string val = detail == null || detail.Length <= 80 ? (detail ?? "") : detail.Substring(0, 80);
            Remember("evt." + stamp + "." + name, val);
        }

        private static void EnsureDir()
        {
            if (!Directory.Exists(MemDir)) Directory.CreateDirectory(MemDir);
        }

        private static string MemFile { get { return Path.Combine(MemDir, "memory.json"); } }

        private static Dictionary<string, string> Load()
        {
            // A missing file, read error, bad JSON or JSON null all yield an empty dictionary.
            try
            {
                if (!File.Exists(MemFile)) return new Dictionary<string, string>();
                string t = File.ReadAllText(MemFile, Encoding.UTF8);
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(t);
                return d ?? new Dictionary<string, string>();
            }
            catch { return new Dictionary<string, string>(); }
        }

        private static void Save(Dictionary<string, string> mem)
        {
            try
            {
                // Recreates the folder if Save runs before Initialize; errors are swallowed, so
                // the caller cannot tell the entry was not stored.
                EnsureDir();
                string j = new JavaScriptSerializer().Serialize(mem);
                File.WriteAllText(MemFile, j, Encoding.UTF8);
            }
            catch { }
        }
    }
}
