// Stand-in for Rocksmith2014.XML.Processing.VocalsChecker and its Types module (F#-shaped: Types is a
// module, IssueType a union with case classes, Issue a record). Checks: characters the lyrics font
// lacks, lyrics longer than 47 bytes of UTF-8, and vocals without a line break ('+' ending a lyric).
// Without a custom font, the game's font is taken to hold printable ASCII and Latin-1 letters and
// signs plus common typographic punctuation.
using System.Text;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Rocksmith2014.XML.Processing;

public static class Types
{
    public abstract class IssueType
    {
        private protected IssueType(int tag) => Tag = tag;

        public int Tag { get; }
        public bool IsLyricWithInvalidChar => Tag == 0;
        public bool IsLyricTooLong => Tag == 1;
        public bool IsLyricsHaveNoLineBreaks => Tag == 2;

        public static IssueType NewLyricWithInvalidChar(char invalidChar, bool customFontUsed) =>
            new LyricWithInvalidChar(invalidChar, customFontUsed);

        public static IssueType NewLyricTooLong(string lyric) => new LyricTooLong(lyric);

        public static IssueType LyricsHaveNoLineBreaks { get; } = new NoLineBreaks();

        public sealed class LyricWithInvalidChar(char invalidChar, bool customFontUsed) : IssueType(0)
        {
            public char invalidChar { get; } = invalidChar;
            public bool customFontUsed { get; } = customFontUsed;
            public override string ToString() => $"LyricWithInvalidChar ('{invalidChar}', {customFontUsed.ToString().ToLowerInvariant()})";
        }

        public sealed class LyricTooLong(string lyric) : IssueType(1)
        {
            public string lyric { get; } = lyric;
            public override string ToString() => $"LyricTooLong \"{lyric}\"";
        }

        private sealed class NoLineBreaks() : IssueType(2)
        {
            public override string ToString() => "LyricsHaveNoLineBreaks";
        }
    }

    public sealed class Issue(IssueType issueType, FSharpOption<int> timeCode)
    {
        public IssueType IssueType { get; } = issueType;

        /// <summary>The lyric's time in milliseconds, None for issues of the whole vocals.</summary>
        public FSharpOption<int> TimeCode { get; } = timeCode;
    }

    public static string issueCode(IssueType issueType) => issueType.Tag switch
    {
        0 => "V01",
        1 => "V02",
        _ => "V03"
    };
}

public static class VocalsChecker
{
    private const int MaxLyricBytes = 47;
    private const string ExtraDefaultChars = "‘’‚“”„…–—•€™";

    public static FSharpList<Types.Issue> check(FSharpOption<GlyphDefinitions> customFont, List<Vocal> vocals)
    {
        var glyphs = customFont?.Value?.Glyphs?.Select(g => g.Symbol).ToHashSet();
        bool Known(char c) => c == ' ' || (glyphs != null
            ? glyphs.Contains(c.ToString())
            : (c >= ' ' && c <= '~') || (c >= '\u00A1' && c <= '\u00FF') || ExtraDefaultChars.Contains(c));

        var issues = new List<Types.Issue>();
        foreach (var vocal in vocals)
        {
            var lyric = vocal.Lyric ?? "";
            // The trailing '+' and '-' are markers, not shown text.
            var shown = lyric.TrimEnd('+', '-');
            foreach (char c in shown)
            {
                if (Known(c)) continue;
                issues.Add(new Types.Issue(Types.IssueType.NewLyricWithInvalidChar(c, glyphs != null), vocal.Time));
                break;
            }
            if (Encoding.UTF8.GetByteCount(lyric) > MaxLyricBytes)
                issues.Add(new Types.Issue(Types.IssueType.NewLyricTooLong(lyric), vocal.Time));
        }
        if (vocals.Count > 0 && !vocals.Any(v => (v.Lyric ?? "").EndsWith('+')))
            issues.Add(new Types.Issue(Types.IssueType.LyricsHaveNoLineBreaks, FSharpOption<int>.None));
        return ListModule.OfSeq(issues);
    }
}
