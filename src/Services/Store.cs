/*
 * Saves and loads app state as indented JSON files in a TorneNex folder under the user's
 * application data directory. Every read goes to disk, so nothing is cached between calls.
 */
using System.IO;
using System.Text.Json;
using TorneNex.Models;

namespace TorneNex.Services;

public static class Store
{
    private static readonly JsonSerializerOptions JsonOpt = JsonUtil.Options(indented: true);

    /// <summary>
    /// The folder is created on every access if it is missing, so writes need no setup.
    /// </summary>
    public static string Root
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorneNex");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string File(string name) => Path.Combine(Root, name);

    /// <summary>
    /// A missing file and an unparseable one both give default, which is null for reference types.
    /// </summary>
    public static T? Read<T>(string name)
    {
        var p = File(name);
        if (!System.IO.File.Exists(p)) return default;
        try { return JsonSerializer.Deserialize<T>(System.IO.File.ReadAllText(p), JsonOpt); }
        catch { return default; }
    }

    /// <summary>
    /// Overwrites the whole file, and I/O errors propagate to the caller.
    /// </summary>
    public static void Write<T>(string name, T data)
    {
        System.IO.File.WriteAllText(File(name), JsonSerializer.Serialize(data, JsonOpt));
    }

    public static AuthState? Auth => Read<AuthState>("auth.json");
    public static void SaveAuth(AuthState state) => Write("auth.json", state);
    public static void ClearAuth()
    {
        var p = File("auth.json");
        if (System.IO.File.Exists(p)) System.IO.File.Delete(p);
    }

    public static Catalog? Catalog => Read<Catalog>("catalog.json");
    public static void SaveCatalog(Catalog c) => Write("catalog.json", c);

    public static List<ProgressItem> Progress
    {
        // A missing file reads as a new empty list, and changes to that list persist only when it
        // is assigned back.
        get => Read<List<ProgressItem>>("progress.json") ?? new();
        set => Write("progress.json", value);
    }
}
