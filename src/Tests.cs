/*
 * Runs a self-check of the installer in a fresh sandbox folder. It installs into throwaway game
 * and Minecraft directories, then alters mods, launcher profiles and settings to see whether
 * Release.Check, Release.Install, FileChange and LoaderSettings.Validate react as expected. Each
 * step shares one LoaderSettings object and the files earlier steps left behind, so the order of
 * steps matters. Each passing check adds a PASS line, and the first failing one throws and ends
 * the run. The results go to test-results.txt in the given directory.
 */
namespace StarDlc
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    internal static class Tests
    {
        /// <summary>
        /// Static, so results from earlier Run calls in the same process stay in the list and are
        /// written out again.
        /// </summary>
        private static readonly List<string> lines = new List<string>();
        /// <summary>
        /// Discards every progress report so that Install can run with no user interface attached.
        /// </summary>
        private sealed class Sink : IProgress<ProgressInfo>
        {
            public void Report(ProgressInfo p) { }
        }
        /// <summary>
        /// A false condition throws with a FAIL message that Run's outer catch records. A true one
        /// adds a PASS line.
        /// </summary>
        private static void Assert(bool condition, string name)
        {
            if (!condition) throw new Exception("FAIL: " + name);
            lines.Add("PASS: " + name);
        }
        /// <summary>
        /// Returns 0 when every assertion passes. Otherwise it returns 1, with the exception text
        /// added after the PASS lines collected so far.
        /// </summary>
        public static int Run(string directory)
        {
            Directory.CreateDirectory(directory);
            // The GUID in "N" format is 32 hex digits with no hyphens, which gives each run its
            // own folder.
            string sandbox = Path.Combine(Path.GetFullPath(directory), "sandbox-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sandbox);
            try
            {
                // Compares the hash of each embedded jar with a fixed uppercase hex string, so any
                // change to an embedded payload fails here.
                Assert(Release.Hash(Release.Resource("star-dlc-0.1.0.jar")) == "7A552D3279AA7D7320475D5568D11E26C984DC1E6E9845747F78DC2CBBE43354", "embedded Star DLC SHA256");
                Assert(Release.Hash(Release.Resource("fabric-api.jar")) == "E2371F51DD36DB342853EAF0557DE97CE4D6D0189E2EFC1C4E03055B1B278D35", "embedded Fabric API SHA256");
                // The Minecraft directory does not exist yet, so there is no
                // launcher_profiles.json for Install to find.
                var settings = new LoaderSettings { GameDirectory = Path.Combine(sandbox, "game"), MinecraftDirectory = Path.Combine(sandbox, "minecraft"), MemoryGb = 4 };
                bool missingProfile = false;
                try { Release.Install(settings, new Sink(), false); }
                catch (InvalidOperationException) { missingProfile = true; }
                // Also asserts that the game directory was never created, so Install must refuse
                // before it writes any mod.
                Assert(missingProfile && !Directory.Exists(settings.GameDirectory), "missing launcher profile refuses installation before writing mods");

                Directory.CreateDirectory(settings.MinecraftDirectory);
                // Holds an unrelated profile, an unknown settings key and a selected profile. The
                // same text goes into both the regular and the Microsoft Store profile file.
                string original = @"{""profiles"":{""vanilla"":{""name"":""Keep me"",""lastVersionId"":""1.21.1""}},""settings"":{""keepUnknown"":true},""selectedProfile"":""vanilla""}";
                string profile = Path.Combine(settings.MinecraftDirectory, "launcher_profiles.json");
                File.WriteAllText(profile, original);
                string storeProfile = Path.Combine(settings.MinecraftDirectory, "launcher_profiles_microsoft_store.json");
                File.WriteAllText(storeProfile, original);
                Release.Install(settings, new Sink(), false);
                Assert(Release.Check(settings).Ready, "clean install validates client, API, Fabric and launcher profile");
                var data = Json.Object(File.ReadAllText(profile));
                var profiles = (Dictionary<string, object>)data["profiles"];
                Assert(profiles.ContainsKey("vanilla") && ((Dictionary<string, object>)profiles["vanilla"])["name"].Equals("Keep me") && data.ContainsKey("settings") && data["selectedProfile"].Equals("vanilla"), "preserves unrelated profiles, unknown fields and selected profile");
                Assert(File.ReadAllText(storeProfile).Contains("star-dlc"), "registers Microsoft Store launcher profile");
                // Empties the store profile, expects Check to fail, then puts the registered text
                // back so the later steps start from a ready install.
                string registeredStoreProfile = File.ReadAllText(storeProfile);
                File.WriteAllText(storeProfile, @"{""profiles"":{}}");
                Assert(!Release.Check(settings).Ready, "requires registration in every installed launcher profile store");
                File.WriteAllText(storeProfile, registeredStoreProfile);
                // The backup folder under the Minecraft directory must hold a file whose text
                // equals the profile as it was before the first install.
                Assert(Directory.GetFiles(Path.Combine(settings.MinecraftDirectory, ".star-dlc-backups")).Any(p => File.ReadAllText(p) == original), "backs up original launcher profile");

                string mod = Path.Combine(settings.GameDirectory, "mods", "star-dlc-0.1.0.jar");
                // Overwrites the installed jar so that its hash no longer matches, which Check
                // must detect and Install must repair.
                File.WriteAllText(mod, "modified");
                Assert(!Release.Check(settings).Ready, "detects tampered client");
                Release.Install(settings, new Sink(), false);
                Assert(Release.Check(settings).Ready, "repairs tampered client from verified embedded payload");
                Assert(Directory.GetFiles(Path.Combine(settings.GameDirectory, "mods", ".star-dlc-backups")).Any(p => File.ReadAllText(p) == "modified"), "keeps backup of replaced mod");

                // Custom config written here is checked again after the reinstall further down, to
                // show Install leaves it as it is.
                string config = Path.Combine(settings.GameDirectory, "config", "star-dlc.json");
                Directory.CreateDirectory(Path.GetDirectoryName(config));
                File.WriteAllText(config, @"{""custom"":true}");
                // A second Fabric API jar must make Install throw and stay on disk. It is deleted
                // afterwards so the next Install can succeed.
                string conflict = Path.Combine(settings.GameDirectory, "mods", "fabric-api-other.jar");
                File.WriteAllText(conflict, "keep");
                bool conflicted = false;
                try { Release.Install(settings, new Sink(), false); }
                catch (InvalidOperationException) { conflicted = true; }
                Assert(conflicted && File.ReadAllText(conflict) == "keep", "blocks conflicting mod versions without deleting them");
                File.Delete(conflict);
                // Raising memory from 4 to 6 makes the written profile stale. The reinstall must
                // give javaArgs "-Xmx6G -Xms1G", so only the maximum follows MemoryGb.
                settings.MemoryGb = 6;
                Assert(!Release.Check(settings).Ready, "detects profile RAM settings needing update");
                Release.Install(settings, new Sink(), false);
                data = Json.Object(File.ReadAllText(profile));
                profiles = (Dictionary<string, object>)data["profiles"];
                Assert(((Dictionary<string, object>)profiles["star-dlc"])["javaArgs"].Equals("-Xmx6G -Xms1G"), "applies selected RAM to launcher profile");
                Assert(File.ReadAllText(config) == @"{""custom"":true}", "does not overwrite client configuration on reinstall");

                // With an unreadable profile and a changed mod, Install may throw any exception,
                // but both files must keep their text.
                File.WriteAllText(profile, "broken-json");
                File.WriteAllText(mod, "do-not-touch");
                bool malformed = false;
                try { Release.Install(settings, new Sink(), false); }
                catch (Exception) { malformed = true; }
                Assert(malformed && File.ReadAllText(profile) == "broken-json" && File.ReadAllText(mod) == "do-not-touch", "malformed profile fails before modifying any planned file");

                string atomic = Path.Combine(sandbox, "concurrent.txt");
                File.WriteAllText(atomic, "before");
                // The file is changed after the FileChange is built, so Apply is expected to throw
                // IOException and keep the other writer's text.
                var change = new FileChange(atomic, Encoding.UTF8.GetBytes("after"));
                File.WriteAllText(atomic, "other-process");
                bool changed = false;
                try { change.Apply(); }
                catch (IOException) { changed = true; }
                Assert(changed && File.ReadAllText(atomic) == "other-process", "does not overwrite concurrently changed file");
                // Built after the other writer's text is in place, so Apply succeeds, and Rollback
                // must bring that text back.
                var rollbackChange = new FileChange(atomic, Encoding.UTF8.GetBytes("temporary"));
                rollbackChange.Apply();
                rollbackChange.Rollback();
                Assert(File.ReadAllText(atomic) == "other-process", "file transaction rollback restores original data");

                // Validate must clamp 99 down to 16.
                settings.MemoryGb = 99;
                settings.Validate();
                Assert(settings.MemoryGb == 16, "RAM input clamped to supported maximum");
                // The game directory is set equal to the Minecraft directory, which Validate must
                // reject.
                settings.GameDirectory = settings.MinecraftDirectory;
                bool unsafeGameDir = false;
                try { settings.Validate(); }
                catch (InvalidOperationException) { unsafeGameDir = true; }
                Assert(unsafeGameDir, "rejects using vanilla Minecraft directory as client game directory");
                // A relative "game" must also be rejected. The settings object is not used after
                // this point.
                settings.GameDirectory = "game";
                bool relativeGameDir = false;
                try { settings.Validate(); }
                catch (InvalidOperationException) { relativeGameDir = true; }
                Assert(relativeGameDir, "rejects a game directory that is not a full path");

                // Written as Save writes settings.json, into a data folder that does not exist yet,
                // and read back as Create reads it.
                string settingsFile = Path.Combine(sandbox, "data", "settings.json");
                var saved = new LoaderSettings { GameDirectory = Path.Combine(sandbox, "game"), MinecraftDirectory = Path.Combine(sandbox, "minecraft"), LauncherPath = Path.Combine(sandbox, "MinecraftLauncher.exe"), MemoryGb = 8 };
                // Passes null as the third argument and writes into a data folder that does not
                // exist yet.
                FileChange.AtomicWrite(settingsFile, Encoding.UTF8.GetBytes(Json.Write(saved)), null);
                // Reads the file back with Json.Serializer and compares the two paths, the
                // launcher path and the memory value 8.
                var loaded = Json.Serializer().Deserialize<LoaderSettings>(File.ReadAllText(settingsFile));
                Assert(loaded.GameDirectory == saved.GameDirectory && loaded.MinecraftDirectory == saved.MinecraftDirectory && loaded.LauncherPath == saved.LauncherPath && loaded.MemoryGb == 8, "settings keep all four values through save and load");

                // A folder standing where the Fabric Loader file goes makes that write fail after
                // both jars are written, so Install must take them back out.
                var failing = new LoaderSettings { GameDirectory = Path.Combine(sandbox, "game-rollback"), MinecraftDirectory = Path.Combine(sandbox, "minecraft-rollback") };
                Directory.CreateDirectory(Path.Combine(failing.MinecraftDirectory, "versions", "fabric-loader-0.16.5-1.21.1", "fabric-loader-0.16.5-1.21.1.json"));
                // A bare "{}" is enough for the profile check to pass.
                File.WriteAllText(Path.Combine(failing.MinecraftDirectory, "launcher_profiles.json"), "{}");
                bool failed = false;
                try { Release.Install(failing, new Sink(), false); }
                catch (Exception) { failed = true; }
                // Only the Star DLC jar is checked for removal.
                Assert(failed && !File.Exists(Path.Combine(failing.GameDirectory, "mods", "star-dlc-0.1.0.jar")), "failed install rolls back the files it already wrote");
                // Written only when every assertion has passed, as UTF-8 without a byte order
                // mark.
                File.WriteAllLines(Path.Combine(directory, "test-results.txt"), lines, new UTF8Encoding(false));
                return 0;
            }
            catch (Exception e)
            {
                lines.Add(e.ToString());
                // The same file is written on failure, ending with the exception text.
                File.WriteAllLines(Path.Combine(directory, "test-results.txt"), lines, new UTF8Encoding(false));
                return 1;
            }
        }
    }
}
