/*
 * Drives TypingEngine keystroke by keystroke: Type sends one TypeChar per character, so a space in
 * the text commits a word just as the space key would.
 */
using TorneNex.Services;
using Xunit;

namespace TorneNex.Tests;

public class TypingEngineTests
{
    private static void Type(TypingEngine e, string text)
    {
        foreach (var ch in text) e.TypeChar(ch.ToString());
    }

    [Fact]
    public void A_run_with_a_right_and_a_wrong_word_is_scored()
    {
        var e = new TypingEngine();
        // RemoveEmptyEntries drops the empty piece between \r and \n, which leaves two words.
        e.LoadText("ev\r\nkedi");
        Assert.Equal(["ev", "kedi"], e.Words);
        Assert.Equal("e", e.NextKey());
        Assert.False(e.Running);

        Type(e, "ev");
        Assert.True(e.Running);
        Assert.NotNull(e.StartedAt);
        Assert.Equal("space", e.NextKey());
        // The leading space commits ev; kedx is then typed, and the trailing space commits it as
        // wrong.
        Type(e, " kedx ");
        Assert.Equal(2, e.WordIndex);
        Assert.Equal([true, false], e.Done.Select(d => d.Ok));
        Assert.Equal("", e.NextKey());

        // The pause keeps the elapsed time above zero, which Wpm and Cpm need in order to be
        // nonzero.
        Thread.Sleep(20);
        e.Stop();
        var s = e.Stats();
        Assert.False(e.Running);
        Assert.Equal((1, 1, 50.0), (s.Correct, s.Wrong, s.Accuracy));
        Assert.True(s.Wpm > 0);
        // Only the two characters of the correct word "ev" count.
        Assert.Equal(2 * s.Wpm, s.Cpm, 6);
    }

    [Fact]
    public void A_space_with_nothing_typed_commits_nothing_and_backspace_stops_at_the_word_start()
    {
        var e = new TypingEngine();
        e.Load(["ev", "su"]);
        e.TypeChar(" ");
        Assert.Empty(e.Done);
        Assert.Null(e.StartedAt);

        // ev is committed and then s is typed. The first Backspace removes the s, and the second
        // finds CurrentTyped empty and does nothing.
        Type(e, "ev s");
        e.Backspace();
        e.Backspace();
        Assert.Equal(("", 1), (e.CurrentTyped, e.WordIndex));
        Assert.Single(e.Done);
    }

    [Fact]
    public void Nothing_counts_after_stop_and_a_new_load_starts_afresh()
    {
        var e = new TypingEngine();
        e.Load(["ev", "su"]);
        Type(e, "ev s");
        e.Stop();
        var before = e.Stats();
        // After Stop the engine takes no more typing: SetCurrent ignores the u, and the space
        // returns before committing anything.
        Type(e, "u ");
        Assert.Equal(("s", 1), (e.CurrentTyped, e.Done.Count));
        Assert.Equal(before, e.Stats());

        e.Load(["ev"]);
        Assert.Equal(("", 0, 0), (e.CurrentTyped, e.WordIndex, e.Done.Count));
        Assert.Null(e.StartedAt);
        Type(e, "e");
        Assert.True(e.Running);
    }

    [Fact]
    public void Turkish_capitals_map_to_their_own_keys()
    {
        var e = new TypingEngine();
        e.Load(["IİŞÇ"]);
        var keys = new List<string>();
        foreach (var ch in "IİŞÇ") { keys.Add(e.NextKey()); e.TypeChar(ch.ToString()); }
        Assert.Equal(["ı", "i", "ş", "ç"], keys);
    }
}
