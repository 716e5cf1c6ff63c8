/*
 * Maps each key of the Turkish Q and F layouts to a finger code and each finger code to a display
 * colour. It also lists the keys row by row for drawing a keyboard. A caller looks a key up in
 * FingerQ or FingerF and passes the code to FingerColor.
 */
using System.Windows.Media;

namespace TorneNex.Services;

/// Parmak renkleri ve her harfin hangi parmakla basılacağı (TR (Q) ve (F) modeli).
public static class KeyboardMaps
{
    /// <summary>
    /// Any string not listed here gets the final fallback colour.
    /// </summary>
    public static Color FingerColor(string finger) => finger switch
    {
        "lp" => Color.FromRgb(0xFB, 0xBF, 0x24),
        "lr" => Color.FromRgb(0x34, 0xD3, 0x99),
        "lm" => Color.FromRgb(0x38, 0xBD, 0xF8),
        "li" => Color.FromRgb(0xA7, 0x8B, 0xFA),
        "th" => Color.FromRgb(0xF8, 0x71, 0x71),
        "ri" => Color.FromRgb(0xF4, 0x72, 0xB6),
        "rm" => Color.FromRgb(0x60, 0xA5, 0xFA),
        "rr" => Color.FromRgb(0x2D, 0xD4, 0xBF),
        "rp" => Color.FromRgb(0xFB, 0x92, 0x3C),
        _ => Color.FromRgb(0xCB, 0xD5, 0xE1),
    };

    /// <summary>
    /// Keys are lowercase characters plus "space". "ı" and "i" are separate entries, and "." is the
    /// only punctuation key.
    /// </summary>
    public static readonly Dictionary<string, string> FingerQ = new()
    {
        ["q"] = "lp", ["a"] = "lp", ["z"] = "lp",
        ["w"] = "lr", ["s"] = "lr", ["x"] = "lr",
        ["e"] = "lm", ["d"] = "lm", ["c"] = "lm",
        ["r"] = "li", ["f"] = "li", ["v"] = "li", ["t"] = "li", ["g"] = "li", ["b"] = "li", ["space"] = "th",
        ["y"] = "ri", ["h"] = "ri", ["n"] = "ri", ["u"] = "ri", ["j"] = "ri", ["m"] = "ri",
        ["ı"] = "rm", ["k"] = "rm", ["ö"] = "rm",
        ["o"] = "rr", ["l"] = "rr", ["ç"] = "rr",
        ["p"] = "rp", ["ğ"] = "rp", ["ü"] = "rp", ["ş"] = "rp", ["i"] = "rp",
        ["."] = "rp",
    };

    public static readonly Dictionary<string, string> FingerF = new()
    {
        ["f"] = "lp", ["u"] = "lp", ["j"] = "lp",
        ["g"] = "lr", ["i"] = "lr", ["ö"] = "lr",
        ["ğ"] = "lm", ["e"] = "lm", ["v"] = "lm",
        ["ı"] = "li", ["a"] = "li", ["c"] = "li", ["o"] = "li", ["ü"] = "li", ["ç"] = "li", ["space"] = "th",
        ["d"] = "ri", ["t"] = "ri", ["z"] = "ri", ["r"] = "ri", ["k"] = "ri", ["s"] = "ri",
        ["n"] = "rm", ["m"] = "rm", ["b"] = "rm",
        ["h"] = "rr", ["l"] = "rr", ["."] = "rr",
        ["p"] = "rp", ["y"] = "rp", ["q"] = "rp", ["w"] = "rp", ["ş"] = "rp",
    };

    /// <summary>
    /// Rows run top to bottom and each row runs left to right, with space alone in the last row.
    /// Every key here also has an entry in FingerQ.
    /// </summary>
    public static readonly string[][] RowsQ =
    {
        new[] { "q", "w", "e", "r", "t", "y", "u", "ı", "o", "p", "ğ", "ü" },
        new[] { "a", "s", "d", "f", "g", "h", "j", "k", "l", "ş", "i" },
        new[] { "z", "x", "c", "v", "b", "n", "m", "ö", "ç", "." },
        new[] { "space" },
    };

    /// <summary>
    /// The F layout has the same shape and every key is covered by FingerF; it has no x key.
    /// </summary>
    public static readonly string[][] RowsF =
    {
        new[] { "f", "g", "ğ", "ı", "o", "d", "r", "n", "h", "p", "q", "w" },
        new[] { "u", "i", "e", "a", "ü", "t", "k", "m", "l", "y", "ş" },
        new[] { "j", "ö", "v", "c", "ç", "z", "s", "b", "." },
        new[] { "space" },
    };
}
