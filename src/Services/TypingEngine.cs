/*
 * The typing core of a run: the target words, the word being typed and the committed results.
 * The first keystroke starts the clock and Stop ends it; Stats measures the run between the two,
 * counting only committed words.
 */
namespace TorneNex.Services;

/// <summary>One committed word; Ok when the typed text equals the target exactly.</summary>
public record WordResult(bool Ok);

public record TypingStats(int Correct, int Wrong, double Wpm, double Cpm, double Accuracy);

public class TypingEngine
{
    public List<string> Words { get; private set; } = [];
    public int WordIndex { get; private set; }
    public string CurrentTyped { get; private set; } = "";
    /// <summary>Parallel to Words: Done[i] is the result of Words[i] once it is committed.</summary>
    public List<WordResult> Done { get; } = [];
    public DateTime? StartedAt { get; private set; }
    /// <summary>From the first keystroke until Stop.</summary>
    public bool Running => StartedAt != null && _stoppedAt == null;
    private DateTime? _stoppedAt;
    /// <summary>Typing is taken until Stop, and while a word is left.</summary>
    private bool Open => _stoppedAt == null && WordIndex < Words.Count;

    public void Load(IEnumerable<string> words)
    {
        Words = words.ToList();
        WordIndex = 0;
        CurrentTyped = "";
        Done.Clear();
        StartedAt = null;
        _stoppedAt = null;
    }

    public void LoadText(string text) =>
        Load(text.Split([' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Ignored once the run is stopped or past its last word; otherwise the first call starts the
    /// clock.
    /// </summary>
    public void SetCurrent(string text)
    {
        if (!Open) return;
        StartedAt ??= DateTime.Now;
        CurrentTyped = text;
    }

    /// <summary>
    /// A space commits the current word, unless nothing is typed; any other text is typed.
    /// </summary>
    public void TypeChar(string text)
    {
        if (text != " ") { SetCurrent(CurrentTyped + text); return; }
        if (!Open || CurrentTyped.Length == 0) return;
        Done.Add(new WordResult(CurrentTyped == Words[WordIndex]));
        WordIndex++;
        CurrentTyped = "";
    }

    /// <summary>Stays within the current word: a committed word is not reopened.</summary>
    public void Backspace()
    {
        if (CurrentTyped.Length > 0) SetCurrent(CurrentTyped[..^1]);
    }

    public void Stop() => _stoppedAt ??= DateTime.Now;

    public TypingStats Stats()
    {
        int correct = Done.Count(d => d.Ok);
        int chars = Done.Select((d, i) => d.Ok ? Words[i].Length : 0).Sum();
        double minutes = StartedAt is { } st ? ((_stoppedAt ?? DateTime.Now) - st).TotalMinutes : 0;
        return new TypingStats(
            correct,
            Done.Count - correct,
            minutes > 0 ? correct / minutes : 0,
            minutes > 0 ? chars / minutes : 0,
            Done.Count > 0 ? correct * 100.0 / Done.Count : 0);
    }

    /// <summary>
    /// The key for the next target letter, lower-cased the Turkish way, "space" at the word's end
    /// and "" past the last word.
    /// </summary>
    public string NextKey()
    {
        if (WordIndex >= Words.Count) return "";
        var word = Words[WordIndex];
        if (CurrentTyped.Length >= word.Length) return "space";
        return word[CurrentTyped.Length] switch
        {
            'I' => "ı",
            'İ' => "i",
            var c => char.ToLowerInvariant(c).ToString(),
        };
    }
}
