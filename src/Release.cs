/*
 * Installs three embedded files and writes a custom profile into each launcher profile store
 * already present. Two mod jars go to the game folder's mods, and a loader version manifest goes
 * under the Minecraft versions folder. Install validates settings, rejects conflicting jars and
 * plans every write as a FileChange before applying any. On failure it rolls back applied steps in
 * reverse, and afterwards it can re-run Check. Check compares the SHA-256 of each installed file
 * with its constant and each store's profile with what Profile would write, so Payloads and
 * Profile drive both paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace StarDlc
{
    /// <summary>
    /// What this release installs, and how it is checked and installed.
    /// </summary>
    public static class Release
    {
        /// <summary>
        /// Also serves as the installed file name, and Install's conflict test exempts exactly this
        /// name and ApiJar.
        /// </summary>
        private const string ClientJar = "star-dlc-0.1.0.jar";
        private const string ApiJar = "fabric-api.jar";
        /// <summary>
        /// Serves as the version folder name, the manifest file stem and the profile's
        /// lastVersionId.
        /// </summary>
        private const string LoaderVersion = "fabric-loader-0.16.5-1.21.1";
        private const string ProfileId = "star-dlc";
        /// <summary>
        /// The backup folder is created beside each overwritten file: under mods for the jars, in
        /// the version folder for the manifest and in the Minecraft folder for stores.
        /// </summary>
        private const string Backups = ".star-dlc-backups";
        // The client and Fabric API hashes are those of the placeholders in stubs/; the real jars
        // replace them together with these values and the literals in Tests.cs.
        private const string ClientHash = "7A552D3279AA7D7320475D5568D11E26C984DC1E6E9845747F78DC2CBBE43354";
        /// <summary>
        /// Compared by ordinal string equality with Hash output, so these must stay uppercase hex
        /// without separators.
        /// </summary>
        private const string ApiHash = "E2371F51DD36DB342853EAF0557DE97CE4D6D0189E2EFC1C4E03055B1B278D35";
        private const string LoaderHash = "B9E9B9D4D9BAD268BBF97F332389481C4A8DA2C3502F0ECD050DB91B6109707B";
        private static readonly string[] StoreNames = { "launcher_profiles.json", "launcher_profiles_microsoft_store.json" };

        public static byte[] Resource(string name)
        {
            // Looks the resource up by its exact manifest name and copies the whole stream into
            // memory.
            using (Stream stream = typeof(Release).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null) throw new FileNotFoundException("В программе нет встроенного файла " + name);
                MemoryStream copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        public static string Hash(byte[] data)
        {
            // BitConverter yields dash-separated byte pairs; removing the dashes leaves 64
            // uppercase hex characters.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        public static string DetectLauncher()
        {
            // Tries the 32-bit Program Files folder before the native one and returns an empty
            // string when neither has the executable.
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            {
                string path = Path.Combine(Environment.GetFolderPath(folder), "Minecraft Launcher", "MinecraftLauncher.exe");
                if (File.Exists(path)) return path;
            }
            return "";
        }

        public static CheckResult Check(LoaderSettings settings)
        {
            CheckResult result = new CheckResult();
            // A payload is ready only when the file exists and its hash matches. The problem text
            // tells a missing file apart from one with different contents.
            foreach (var payload in Payloads(settings))
                result.Add(File.Exists(payload.Target) && Hash(File.ReadAllBytes(payload.Target)) == payload.Hash, payload.Label, File.Exists(payload.Target) ? "файл повреждён или изменён" : "не установлен");
            string[] stores = Stores(settings);
            // Having no store at all counts as a single failure entry.
            if (stores.Length == 0) result.Add(false, "Профиль лаунчера", "не найден launcher_profiles.json, запустите Minecraft Launcher один раз");
            foreach (string store in stores)
            {
                // Child returns null for a missing or non-object "profiles" or profile entry, so
                // such a store reads as "not created"; unparsable JSON still throws from
                // ReadStore.
                Dictionary<string, object> profile = Child(Child(ReadStore(store), "profiles"), ProfileId);
                // Extra stored keys are ignored, but each expected key must be present with an
                // equal value. For example, javaArgs "-Xmx4G -Xms1G" stops matching once MemoryGb
                // becomes 8.
                bool current = profile != null && Profile(settings).All(p => profile.ContainsKey(p.Key) && Equals(profile[p.Key], p.Value));
                result.Add(current, "Профиль в " + Path.GetFileName(store), profile == null ? "не создан" : "устарел, нажмите «Переустановить»");
            }
            return result;
        }

        public static void Install(LoaderSettings settings, IProgress<ProgressInfo> progress, bool verify)
        {
            // Clamps MemoryGb and rejects relative or identical folders before any file is read.
            settings.Validate();
            string[] stores = Stores(settings);
            if (stores.Length == 0) throw new InvalidOperationException("В папке Minecraft нет профилей лаунчера. Запустите официальный Minecraft Launcher один раз и повторите установку.");
            string mods = Path.Combine(settings.GameDirectory, "mods");
            // The prefix test ignores case but the exemption is exact. For example,
            // fabric-api-0.100.jar or Star-DLC-0.1.0.jar aborts the install, while fabric-api.jar
            // passes.
            string[] conflicts = Directory.Exists(mods) ? Directory.GetFiles(mods, "*.jar").Select(Path.GetFileName)
                .Where(n => (n.StartsWith("fabric-api", StringComparison.OrdinalIgnoreCase) || n.StartsWith("star-dlc", StringComparison.OrdinalIgnoreCase)) && n != ClientJar && n != ApiJar).ToArray() : new string[0];
            if (conflicts.Length > 0) throw new InvalidOperationException("В папке mods есть другие версии клиента или Fabric API: " + string.Join(", ", conflicts) + ". Уберите их и повторите установку.");

            // Every write is planned, and every store parsed, before the first file is touched.
            var plan = new List<(string Label, FileChange Change)>();
            foreach (var payload in Payloads(settings))
            {
                byte[] data = Resource(payload.Resource);
                // A corrupted embedded file stops the install here, before anything is written.
                if (Hash(data) != payload.Hash) throw new InvalidDataException("Встроенный файл повреждён: " + payload.Resource);
                // The FileChange snapshots the target now, so a change made by something else
                // before Apply makes Apply throw.
                plan.Add((payload.Label, new FileChange(payload.Target, data, Path.Combine(Path.GetDirectoryName(payload.Target), Backups))));
            }
            foreach (string store in stores)
            {
                Dictionary<string, object> data = ReadStore(store);
                // Missing containers are created. An existing profile keeps any keys Profile does
                // not set, and other profiles and top-level fields are written back as parsed.
                Dictionary<string, object> profiles = Child(data, "profiles") ?? new Dictionary<string, object>();
                data["profiles"] = profiles;
                Dictionary<string, object> profile = Child(profiles, ProfileId) ?? new Dictionary<string, object>();
                foreach (var pair in Profile(settings)) profile[pair.Key] = pair.Value;
                profiles[ProfileId] = profile;
                plan.Add(("Профиль в " + Path.GetFileName(store), new FileChange(store, Encoding.UTF8.GetBytes(Json.Write(data)), Path.Combine(settings.MinecraftDirectory, Backups))));
            }

            var applied = new List<FileChange>();
            try
            {
                foreach (var step in plan)
                {
                    step.Change.Apply();
                    applied.Add(step.Change);
                    // Integer division over the plan size: with three payloads and two stores the
                    // steps report 20, 40, 60, 80 and 100.
                    progress.Report(new ProgressInfo { Percent = applied.Count * 100 / plan.Count, Message = step.Label + ": записано" });
                }
            }
            catch
            {
                // Undoes the applied steps newest first, and then the original exception
                // propagates.
                for (int i = applied.Count - 1; i >= 0; i--) applied[i].Rollback();
                throw;
            }
            // Verification runs after the writes are kept, so a failed check throws without
            // rolling anything back.
            if (!verify) return;
            CheckResult check = Check(settings);
            if (!check.Ready) throw new InvalidOperationException("Проверка после установки не пройдена:" + Environment.NewLine + string.Join(Environment.NewLine, check.Messages));
        }

        /// <summary>
        /// Each entry pairs a display label and an embedded resource name with its expected hash
        /// and target path.
        /// </summary>
        private static (string Label, string Resource, string Hash, string Target)[] Payloads(LoaderSettings settings)
        {
            string mods = Path.Combine(settings.GameDirectory, "mods");
            return new[]
            {
                ("Клиент Star DLC 0.1.0", ClientJar, ClientHash, Path.Combine(mods, ClientJar)),
                ("Fabric API", ApiJar, ApiHash, Path.Combine(mods, ApiJar)),
                ("Fabric Loader 0.16.5", LoaderVersion + ".json", LoaderHash, Path.Combine(settings.MinecraftDirectory, "versions", LoaderVersion, LoaderVersion + ".json")),
            };
        }

        private static string[] Stores(LoaderSettings settings)
        {
            // Returns only stores that exist, in StoreNames order.
            return StoreNames.Select(n => Path.Combine(settings.MinecraftDirectory, n)).Where(File.Exists).ToArray();
        }

        private static Dictionary<string, object> ReadStore(string path)
        {
            // Wraps read and parse failures so the message names the store path.
            try { return Json.Object(File.ReadAllText(path)); }
            catch (Exception ex) { throw new InvalidDataException("Файл профилей лаунчера повреждён: " + path + ". " + ex.Message, ex); }
        }

        private static Dictionary<string, object> Child(Dictionary<string, object> parent, string key)
        {
            object child;
            // Returns null when the parent is null, the key is absent or the value is not a JSON
            // object.
            return parent != null && parent.TryGetValue(key, out child) ? child as Dictionary<string, object> : null;
        }

        /// <summary>
        /// The fields every store's profile gets; heap size follows MemoryGb and the initial heap
        /// is fixed at 1G.
        /// </summary>
        private static Dictionary<string, object> Profile(LoaderSettings settings)
        {
            return new Dictionary<string, object>
            {
                { "name", "Star DLC 1.21.1" },
                { "type", "custom" },
                { "lastVersionId", LoaderVersion },
                { "gameDir", settings.GameDirectory },
                { "javaArgs", "-Xmx" + settings.MemoryGb + "G -Xms1G" },
            };
        }
    }
}
