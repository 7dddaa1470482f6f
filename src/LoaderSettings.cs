using System;
using System.IO;

namespace StarDlc
{
    /// <summary>
    /// The loader's settings, stored as settings.json in the data folder.
    /// </summary>
    public sealed class LoaderSettings
    {
        private static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        public string GameDirectory { get; set; } = Path.Combine(AppData, ".star-dlc");
        public string MinecraftDirectory { get; set; } = Path.Combine(AppData, ".minecraft");
        public string LauncherPath { get; set; } = "";
        public int MemoryGb { get; set; } = 4;

        public void Validate()
        {
            // 2–16 is the range of the window's Memory slider.
            MemoryGb = Math.Max(2, Math.Min(16, MemoryGb));
            string game = FullPath(GameDirectory, "Папка игры");
            string minecraft = FullPath(MinecraftDirectory, "Папка Minecraft");
            if (string.Equals(game, minecraft, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Папка игры не может совпадать с папкой Minecraft: выберите для Star DLC отдельную папку.");
        }

        private static string FullPath(string path, string field)
        {
            // On Windows "\dir" and "C:dir" are rooted but still depend on the current drive or
            // folder; a fully qualified root is longer than two characters.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || (Path.DirectorySeparatorChar == '\\' && Path.GetPathRoot(path).Length < 3))
                throw new InvalidOperationException(field + ": укажите полный путь к папке.");
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
