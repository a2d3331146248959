using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using OBVERA.Core.Entities;
using Rocksmith2014.XML;
using Rocksmith2014.XML.Processing;
using static Rocksmith2014.XML.Processing.Types;

namespace OBVERA.LocalTools.PsarcTools;
/// <summary>
/// Whole-song checks of a lyric chart: the library's per-lyric checks, notes that break the timing
/// rules, lines too long for the screen, and - when the song comes with a lyrics.txt - where the
/// chart's words differ from it. Issues are reported, never corrected.
/// </summary>
public static partial class LyricsReviewer
{
	/// <summary>Columns a sung line may take on screen before it is reported as too long.</summary>
	public const int LongLineColumns = 50;

	/// <summary>Notes may touch without overlapping; more than this and they overlap on screen.</summary>
	public const int OverlapToleranceMs = 1;

	/// <summary>Comparison against lyrics.txt: report at most this many differences.</summary>
	public const int MaxTextDifferences = 5;

	/// <summary>Largest diff table (lyrics.txt tokens times vocal tokens, each plus one) that's still
	/// worth comparing; the diff's memory needs grow with it.</summary>
	private const long MaxDiffCells = 4_000_000;

	/// <param name="label"><c>drum</c>, <c>dd_ella</c>, ...</param>
	/// <param name="isJapanese">The comparison with lyrics.txt is done character by character instead
	/// of word by word.</param>
	/// <param name="customFont">The song's own glyph pack, or <c>null</c> if it has none.</param>
	/// <param name="songLengthMs">The song length, when it was available; the check for lyrics after
	/// the song's end is skipped when it isn't.</param>
	/// <param name="lyricsText"><c>lyrics.txt</c>, when the song's folder had one. If given, the chart's
	/// words are compared with it.</param>
	/// <param name="skipCharacterCheck">Characters missing from the lyrics font are not reported.</param>
	public static LyricsDocument Build(
		IReadOnlyList<Vocal> vocals, string label, bool isJapanese = false,
		GlyphDefinitions? customFont = null, int? songLengthMs = null,
		string? lyricsText = null, bool skipCharacterCheck = false)
	{
		var (notes, lines, segments) = BuildLines(vocals);
		var findings = new List<LyricsFinding>();

		findings.AddRange(LibraryFindings(vocals, customFont, skipCharacterCheck));
		findings.AddRange(NoteFindings(vocals, songLengthMs));
		findings.AddRange(LineFindings(lines));
		if (!string.IsNullOrWhiteSpace(lyricsText))
			findings.AddRange(CompareWithText(segments, lyricsText, isJapanese, notes));

		// Notes and lines are filled in before sorting. A finding with only a time takes the first
		// note starting at exactly that time.
		var sorted = findings
			.Select(f => FillNoteAndLine(f, notes))
			.OrderBy(f => f.TimeMs.HasValue ? 0 : 1)        // issues with a known time first, in time order...
			.ThenBy(f => f.TimeMs ?? 0)
			.ThenByDescending(f => f.Severity)              // ...worst first within a time
			.ToList();

		return new LyricsDocument
		{
			Label = label,
			IsJapanese = isJapanese,
			UsesCustomFont = customFont != null,
			SongLengthMs = songLengthMs is > 0 ? songLengthMs : null,
			Notes = notes,
			Lines = lines,
			Findings = sorted,
		};
	}

	public static string FormatTime(int ms)
	{
		// Negative times show as 00:00.000. Minutes are not wrapped, so 3,725,000 ms shows as
		// 62:05.000.
		if (ms < 0) ms = 0;
		return $"{ms / 60_000:00}:{ms / 1000 % 60:00}.{ms % 1000:000}";
	}

	// ---------------------------------------------------------------- model

	/// <summary>Splits the chart into display lines: a note whose lyric ends with <c>+</c> closes its
	/// line. Within a line, a note whose lyric ends with <c>-</c> continues its word into the next note.
	/// Also returns each note's text with the start-of-word flag for the comparison with lyrics.txt.</summary>
	private static (List<LyricNote> Notes, List<LyricLine> Lines, List<Segment> Segments) BuildLines(IReadOnlyList<Vocal> vocals)
	{
		var notes = new List<LyricNote>(vocals.Count);
		var lines = new List<LyricLine>();
		var segments = new List<Segment>(vocals.Count);
		var words = new List<string>();
		var word = new StringBuilder();
		var lineNotes = new List<int>();
		var lineStart = true;

		for (var i = 0; i < vocals.Count; i++)
		{
			var vocal = vocals[i];
			var (text, endsWord, lineEnd) = SplitMarkers(vocal.Lyric ?? string.Empty);

			// The line index is lines.Count before this note's line is closed, which is the index
			// the line will get.
			notes.Add(new LyricNote(i, vocal.Time, vocal.Length, vocal.Lyric ?? string.Empty, lines.Count));
			segments.Add(new Segment(text, i, lineStart));
			lineNotes.Add(i);
			word.Append(text);

			// A word ends at a lyric with no `-` on it, and wherever a line ends.
			if (!endsWord || lineEnd) CloseWord();
			if (lineEnd) CloseLine();
			// The next note starts a word unless this lyric had a `-`, and a line end always
			// starts a new word. VocalTokens groups notes into words from this flag.
			lineStart = !endsWord || lineEnd;
		}

		// Notes after the last `+` still form a final line. With no notes at all, CloseLine adds
		// nothing because lineNotes is empty.
		CloseLine();
		return (notes, lines, segments);

		void CloseWord()
		{
			var text = word.ToString().Trim();
			if (text.Length > 0) words.Add(text);
			word.Clear();
		}

		void CloseLine()
		{
			CloseWord();
			if (lineNotes.Count == 0) return;
			var start = lineNotes.Min(n => vocals[n].Time);
			// A negative length counts as zero, so a line never ends before its last note starts.
			var end = lineNotes.Max(n => vocals[n].Time + Math.Max(0, vocals[n].Length));
			lines.Add(new LyricLine(lines.Count, start, end, string.Join(' ', words), lineNotes.ToArray()));
			words.Clear();
			lineNotes.Clear();
		}
	}

	/// <summary>A lyric's text without its trailing <c>+</c> and <c>-</c> markers, whether it had a
	/// <c>-</c> (the word goes on in the next note) and whether it had a <c>+</c> (the line ends).</summary>
	internal static (string Text, bool EndsWord, bool LineEnds) SplitMarkers(string lyric)
	{
		// The `+` is stripped before the `-`, so a lyric ending in `-+` yields both flags. One
		// ending in `+-` loses only the `-` and keeps its `+` in the text.
		var text = lyric;
		var endsWord = text.EndsWith('+');
		if (endsWord) text = text[..^1];
		var lineEnd = text.EndsWith('-');
		if (lineEnd) text = text[..^1];
		return (text, lineEnd, endsWord);
	}


	/// <summary>The library's own per-lyric checks, via <c>VocalsChecker</c>, checked against the song's
	/// custom font when it has one.</summary>
	private static IEnumerable<LyricsFinding> LibraryFindings(IReadOnlyList<Vocal> vocals, GlyphDefinitions? customFont, bool skipCharacterCheck)
	{
		var font = customFont == null ? null : Microsoft.FSharp.Core.FSharpOption<GlyphDefinitions>.Some(customFont);
		// The checker takes a List, so the input is copied only when it isn't one already.
		foreach (var issue in VocalsChecker.check(font, vocals as List<Vocal> ?? vocals.ToList()))
		{
			var type = issue.IssueType;
			if (skipCharacterCheck && type.IsLyricWithInvalidChar) continue;

			// Issues without a time code have a null time. They sort after all timed findings.
			int? time = issue.TimeCode == null ? null : issue.TimeCode.Value;
			var code = Types.issueCode(type);
			yield return type switch
			{
				IssueType.LyricWithInvalidChar c => new LyricsFinding(code,
					$"{DescribeChar(c.invalidChar)} isn't in the {(c.customFontUsed ? "custom" : "game's")} lyrics font and won't show",
					time, SongIssueSeverity.Error),
				IssueType.LyricTooLong l => new LyricsFinding(code,
					$"\"{l.lyric}\" is over 47 bytes and will be cut short", time, SongIssueSeverity.Error),
				_ => type.IsLyricsHaveNoLineBreaks
					? new LyricsFinding(code, "No line breaks, so the lyrics run together. Mark line ends in EOF (Ctrl+M).",
						time, SongIssueSeverity.Warning)
					: new LyricsFinding(code, type.ToString()!, time, SongIssueSeverity.Warning),
			};
		}
	}


	private static string DescribeChar(char c) =>
		char.IsControl(c) || char.IsSurrogate(c) || (char.IsWhiteSpace(c) && c != ' ') ||
		CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format
			? "An invisible character (U+" + ((int)c).ToString("X4") + ")"
			: $"\"{c}\"";

	private static IEnumerable<LyricsFinding> NoteFindings(IReadOnlyList<Vocal> vocals, int? songLengthMs)
	{
		var afterEnd = new List<int>();     // notes that start after the song ends

		for (var i = 0; i < vocals.Count; i++)
		{
			var vocal = vocals[i];
			// A note that is only a line-ending `+` has no text on purpose, so it isn't reported.
			var (lyric, _, lineEnd) = SplitMarkers(vocal.Lyric ?? string.Empty);
			// A note that is only `+` (or `-+`) is not flagged as having no text. A lone `-` is
			// flagged.
			if (string.IsNullOrWhiteSpace(lyric) && !lineEnd)
				yield return new LyricsFinding("L01", "Lyric has no text", vocal.Time, SongIssueSeverity.Warning, NoteIndex: i);

			if (vocal.Length <= 0)
				yield return new LyricsFinding("L02", "Lyric has no length", vocal.Time, SongIssueSeverity.Warning, NoteIndex: i);

			// An out-of-order note is reported as such, and its overlap with the next note is not
			// checked. The overlap check also requires the next note to start no earlier than this
			// one.
			if (i > 0 && vocal.Time < vocals[i - 1].Time)
			{
				yield return new LyricsFinding("L04",
					$"Starts before the previous lyric ({FormatTime(vocals[i - 1].Time)})", vocal.Time, SongIssueSeverity.Error, NoteIndex: i);
			}
			else if (i + 1 < vocals.Count && vocals[i + 1].Time >= vocal.Time)
			{
				// Example: a note at 1000 ms lasting 500 ms, next at 1499 ms, gives 1 ms. That is
				// within the tolerance and is not reported. Next at 1400 ms gives 100 ms.
				var overlap = vocal.Time + vocal.Length - vocals[i + 1].Time;
				if (overlap > OverlapToleranceMs)
					yield return new LyricsFinding("L03",
						$"Overlaps the next lyric by {overlap} ms", vocal.Time, SongIssueSeverity.Warning, NoteIndex: i);
			}

			// A note exactly at the song length isn't counted. Only notes starting strictly after
			// it are.
			if (songLengthMs is > 0 && vocal.Time > songLengthMs)
				afterEnd.Add(i);
		}

		if (afterEnd.Count > 0)
		{
			// Reported once, at the first of them.
			var first = afterEnd[0];
			var tail = afterEnd.Count == 1 ? "1 lyric starts" : $"{afterEnd.Count} lyrics start";
			yield return new LyricsFinding("L05", $"{tail} after the song ends ({FormatTime(songLengthMs!.Value)}) and won't show",
				vocals[first].Time, SongIssueSeverity.Warning, NoteIndex: first);
		}
	}

	private static IEnumerable<LyricsFinding> LineFindings(IReadOnlyList<LyricLine> lines)
	{
		foreach (var line in lines)
		{
			var width = DisplayWidth(line.Text);
			if (width > LongLineColumns)
				yield return new LyricsFinding("L06",
					$"Long line ({width} characters) may not fit on screen; consider splitting it",
					line.StartMs, SongIssueSeverity.Info, line.NoteIndices.Count > 0 ? line.NoteIndices[0] : null, line.Index);
		}
	}

	/// <summary>Terminal columns: kana, kanji, hangul and fullwidth forms are 2, everything else 1.</summary>
	internal static int DisplayWidth(string text)
	{
		var width = 0;
		var enumerator = StringInfo.GetTextElementEnumerator(text);
		while (enumerator.MoveNext())
		{
			var element = enumerator.GetTextElement();
			// Width is counted per text element, so a base letter with combining marks counts
			// once. Width is decided by its first code point; for example, "かな" is 4 columns.
			width += Rune.TryGetRuneAt(element, 0, out var rune) && IsWide(rune.Value) ? 2 : 1;
		}
		return width;
	}

	private static bool IsWide(int cp) =>
		cp is >= 0x1100 and <= 0x115F or >= 0x2E80 and <= 0xA4CF
		or >= 0xAC00 and <= 0xD7A3 or >= 0xF900 and <= 0xFAFF or >= 0xFE30 and <= 0xFE4F
		or >= 0xFF00 and <= 0xFF60 or >= 0xFFE0 and <= 0xFFE6
		or >= 0x20000 and <= 0x3FFFD;

	// ---------------------------------------------------------------- lyrics.txt

	/// <summary>Compares the chart's words with <paramref name="lyricsText"/>. Differences are reported
	/// as hunks, only the first <see cref="MaxTextDifferences"/> of them, with a count of the rest.
	/// Alignment is per character when <paramref name="byCharacter"/> is set and per word otherwise.</summary>
	private static IEnumerable<LyricsFinding> CompareWithText(List<Segment> segments, string lyricsText, bool byCharacter, IReadOnlyList<LyricNote> notes)
	{
		var expected = TextTokens(lyricsText, byCharacter);
		var actual = VocalTokens(segments, byCharacter);
		// When lyrics.txt has no words after section labels are removed, nothing is reported, not
		// even that every vocal word is extra.
		if (expected.Count == 0)
			yield break;
		// The product is computed in long so that large token counts can't overflow int before the
		// comparison. Past the limit, a single notice without a time replaces all differences.
		if ((long)(expected.Count + 1) * (actual.Count + 1) > MaxDiffCells)
			yield return new LyricsFinding("L07", $"lyrics.txt is too long to compare with the vocals", null, SongIssueSeverity.Info);
		else
		{
		var hunks = Diff(expected, actual);
		var separator = byCharacter ? "" : " ";
		foreach (var hunk in hunks.Take(MaxTextDifferences))
		{
			var wanted = Quote(hunk.Expected, separator);
			var found = Quote(hunk.Actual, separator);
			// The note index is checked against the list before it is used, and a hunk with no
			// note gets no time.
			var time = hunk.NoteIndex is int n && n < notes.Count ? notes[n].TimeMs : (int?)null;
			var what = hunk.Expected.Count > 0 && hunk.Actual.Count > 0
				? $"Vocals have {found} where lyrics.txt has {wanted}"
				: hunk.Expected.Count > 0
					? $"Missing from the vocals: {wanted}"
					: $"Not in lyrics.txt: {found}";
			yield return new LyricsFinding("L07", what, time, SongIssueSeverity.Info, NoteIndex: hunk.NoteIndex);
		}

		if (hunks.Count > MaxTextDifferences)
		{
			var more = hunks.Count - MaxTextDifferences;
			yield return new LyricsFinding("L07", $"{more} more difference{(more == 1 ? "" : "s")} from lyrics.txt", null, SongIssueSeverity.Info);
		}
		}
	}

	private static string Quote(List<string> words, string separator)
	{
		var joined = string.Join(separator, words.Take(6));
		// At most six tokens are quoted, and an ellipsis marks that more were cut.
		return words.Count > 6 ? $"\"{joined}…\"" : $"\"{joined}\"";
	}

	/// <summary>One letter or digit each when comparing by character, whole whitespace-separated words
	/// (normalized) otherwise. <c>[Verse]</c>-style section labels are removed.</summary>
	private static List<Token> TextTokens(string text, bool byCharacter)
	{
		// Labels are replaced by a space rather than removed, so words on either side of a label
		// stay separate.
		text = SectionLabelRegex().Replace(text, " ");
		var tokens = new List<Token>();
		foreach (var chunk in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
		{
			if (byCharacter)
			{
				// In character mode, punctuation and spaces are dropped and each letter or digit
				// is lower-cased invariantly. This matches VocalTokens so that keys compare equal.
				foreach (var c in chunk.Where(char.IsLetterOrDigit))
					tokens.Add(new Token(char.ToLowerInvariant(c).ToString(), c.ToString(), null));
			}
			else
			{
				var key = Normalize(chunk);
				if (key.Length > 0)
					tokens.Add(new Token(key, chunk, null));
			}
		}
		return tokens;
	}

	/// <summary>The chart's tokens: one letter or digit each when comparing by character, otherwise
	/// the notes' texts joined into words, each anchored at its first note.</summary>
	private static List<Token> VocalTokens(List<Segment> segments, bool byCharacter)
	{
		var tokens = new List<Token>();
		if (byCharacter)
		{
			foreach (var segment in segments)
				foreach (var c in segment.Text.Where(char.IsLetterOrDigit))
					tokens.Add(new Token(char.ToLowerInvariant(c).ToString(), c.ToString(), segment.NoteIndex));
		}
		else
		{
			var display = new StringBuilder();
			int? firstNote = null;
			void Flush()
			{
				var text = display.ToString();
				var key = Normalize(text);
				if (key.Length > 0)
					tokens.Add(new Token(key, text, firstNote));
				display.Clear();
				firstNote = null;
			}
			foreach (var segment in segments)
			{
				// Flushing at each word start joins `-`-linked notes into one word, anchored at
				// the note where the word began.
				if (segment.StartsWord) Flush();
				firstNote ??= segment.NoteIndex;
				display.Append(segment.Text);
			}
			Flush();
		}
		return tokens;
	}

	/// <summary>Compatibility-normalizes a word and keeps only its letters and digits, lower-cased.</summary>
	private static string Normalize(string word)
	{
		var sb = new StringBuilder(word.Length);
		// FormKC folds fullwidth and compatibility forms before filtering, so fullwidth "ＡＢＣ" and
		// "abc" give the same key. Words that are only punctuation give an empty key and are
		// dropped.
		var forms = word.Normalize(NormalizationForm.FormKC);
		for (var i = 0; i < forms.Length; i++)
		{
			var c = forms[i];
			if (!char.IsLetterOrDigit(c)) continue;
			sb.Append(char.ToLowerInvariant(c));
		}
		return sb.ToString();
	}

	/// <summary>Longest-common-subsequence diff, emitted in lyrics.txt order. A hunk of only missing
	/// words is anchored at the next vocal token, or at the last one when none follows.</summary>
	private static List<Hunk> Diff(List<Token> expected, List<Token> actual)
	{
		var n = expected.Count;
		var m = actual.Count;
		// The table is (n+1) by (m+1) so that row n and column m stay zero and act as the base
		// case. With 2,000 tokens on each side that is about 4 million ints, which is why
		// CompareWithText checks MaxDiffCells before calling here.
		var lcs = new int[n + 1, m + 1];
		for (var i = n - 1; i >= 0; i--)
			for (var j = m - 1; j >= 0; j--)
				lcs[i, j] = expected[i].Key == actual[j].Key
					? lcs[i + 1, j + 1] + 1
					: Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

		var hunks = new List<Hunk>();
		var hunk = new Hunk();
		void Close(int nextActual)
		{
			if (hunk.IsEmpty) return;
			// The anchor is kept if a vocal token already set it. A hunk of only missing words
			// takes the next matched vocal token's note, or the last vocal token's note at the
			// end, or none when the chart has no tokens.
			hunk.NoteIndex ??= nextActual < actual.Count ? actual[nextActual].NoteIndex : actual.Count > 0 ? actual[^1].NoteIndex : null;
			hunks.Add(hunk);
			hunk = new Hunk();
		}

		for (int i = 0, j = 0; i < n || j < m; )
		{
			if (i < n && j < m && expected[i].Key == actual[j].Key)
			{
				// Each match ends the current hunk, so every run of differences between two
				// matched tokens becomes one hunk.
				Close(j);
				i++; j++;
			}
			else if (j < m && (i == n || lcs[i, j + 1] >= lcs[i + 1, j]))
			{
				hunk.NoteIndex ??= actual[j].NoteIndex;
				hunk.Actual.Add(actual[j].Display);
				j++;
			}
			else
			{
				hunk.Expected.Add(expected[i].Display);
				i++;
			}
		}
		Close(m);
		return hunks;
	}

	private static LyricsFinding FillNoteAndLine(LyricsFinding finding, IReadOnlyList<LyricNote> notes)
	{
		int? noteIndex = finding.NoteIndex;
		if (noteIndex is null && finding.TimeMs is int time)
			noteIndex = notes.FirstOrDefault(n => n.TimeMs == time)?.Index;

		int? lineIndex = finding.LineIndex ?? (noteIndex is int ni && ni < notes.Count ? notes[ni].LineIndex : null);
		return finding with { NoteIndex = noteIndex, LineIndex = lineIndex };
	}

	private readonly record struct Segment(string Text, int NoteIndex, bool StartsWord);

	private readonly record struct Token(string Key, string Display, int? NoteIndex);

	private sealed class Hunk
	{
		public List<string> Expected { get; } = [];
		public List<string> Actual { get; } = [];
		public int? NoteIndex { get; set; }
		public bool IsEmpty => Expected.Count == 0 && Actual.Count == 0;
	}

	[GeneratedRegex(@"\[[^\]]*\]")]
	private static partial Regex SectionLabelRegex();
}
