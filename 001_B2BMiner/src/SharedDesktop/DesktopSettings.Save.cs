using System.Text;
using System.Text.Json;
namespace SharedDesktop;
public sealed partial class DesktopSettings {
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Writes indented JSON with default (PascalCase) names, which every reader in both programs
    /// expects. The folder is created, and a uniquely named temp file is moved over the target so
    /// readers see either the old file or the complete new one.
    /// </summary>
    public static void AtomicSave<T>(string path, T value) {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, JsonSerializer.Serialize(value, Json), new UTF8Encoding(false)); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
