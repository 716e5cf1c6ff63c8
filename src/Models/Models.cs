/*
 * The data that the course server sends and Store keeps in its JSON files. The server speaks
 * snake_case, so members of more than one word carry the server's name; the rest match it by
 * JsonUtil's case-insensitive options.
 */
using System.Text.Json.Serialization;

namespace TorneNex.Models;

public class AppUser
{
    [JsonPropertyName("full_name")] public string FullName { get; set; } = "";
}

public class AuthState
{
    public string Token { get; set; } = "";
    public AppUser? User { get; set; }
}

/// <summary>
/// Offline is true only when the server gave no answer; Error holds the text shown to the user.
/// </summary>
public class ApiResult<T>
{
    public bool Ok { get; set; }
    public bool Offline { get; set; }
    public string? Error { get; set; }
    public T? Data { get; set; }
}

public class Catalog
{
    public string Version { get; set; } = "";
    /// <summary>Keyed by category, such as kelime_200 or paragraflar.</summary>
    public Dictionary<string, Category> Categories { get; set; } = new();
    /// <summary>Keyed by layout, TR_Q or TR_F.</summary>
    public Dictionary<string, List<Lesson>> Lessons { get; set; } = new();
}

public class Category
{
    public string Label { get; set; } = "";
    public List<string> Words { get; set; } = new();
}

public class Lesson
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    [JsonPropertyName("repeat_required")] public int RepeatRequired { get; set; }
    public List<Level> Levels { get; set; } = new();
}

public class Level
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>
/// One entry per lesson, level and layout; Completed is 1 once the required repeats are reached.
/// </summary>
public class ProgressItem
{
    [JsonPropertyName("lesson_id")] public string LessonId { get; set; } = "";
    [JsonPropertyName("level_id")] public string LevelId { get; set; } = "";
    public string Layout { get; set; } = "";
    public int Repeats { get; set; }
    [JsonPropertyName("best_accuracy")] public double BestAccuracy { get; set; }
    [JsonPropertyName("best_wpm")] public double BestWpm { get; set; }
    public int Completed { get; set; }
}

public class SessionRow
{
    public string Mode { get; set; } = "";
    public string Layout { get; set; } = "";
    public double Wpm { get; set; }
    public double Accuracy { get; set; }
    [JsonPropertyName("created_at")] public string CreatedAt { get; set; } = "";
}
