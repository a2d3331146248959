// Stand-in for Rocksmith2014.DLCProject: cleaning project names, sort names and DLC keys to the
// characters a package may carry.
using System.Globalization;
using System.Text;

namespace Rocksmith2014.DLCProject;

public static class StringValidator
{
    /// <summary>A display name from which a sort name is made.</summary>
    public abstract class FieldType
    {
        internal FieldType(string item) => Item = item;

        public string Item { get; }

        public abstract int Tag { get; }

        public bool IsArtistName => Tag == 0;

        public bool IsTitle => Tag == 1;

        public bool IsAlbumName => Tag == 2;

        public static FieldType NewArtistName(string item) => new ArtistName(item);

        public static FieldType NewTitle(string item) => new Title(item);

        public static FieldType NewAlbumName(string item) => new AlbumName(item);

        public sealed class ArtistName : FieldType
        {
            internal ArtistName(string item) : base(item)
            {
            }

            public override int Tag => 0;
        }

        public sealed class Title : FieldType
        {
            internal Title(string item) : base(item)
            {
            }

            public override int Tag => 1;
        }

        public sealed class AlbumName : FieldType
        {
            internal AlbumName(string item) : base(item)
            {
            }

            public override int Tag => 2;
        }
    }

    // Punctuation a display name may hold besides letters, digits and spaces.
    private const string FieldPunctuation = " !\"#$%&'()*+,-./:;=?@[]_~";

    // Punctuation a sort name may hold besides ASCII letters, digits and spaces.
    private const string SortPunctuation = " &'(),-.";

    /// <summary>A display name: letters, digits and the common punctuation are kept, anything else
    /// (control characters, symbols, emoji, ...) is dropped, and runs of spaces become one.</summary>
    public static string field(string value) =>
        Keep(value, c => char.IsLetterOrDigit(c) || char.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark
                         || FieldPunctuation.Contains(c));

    /// <summary>A sort name: accents are removed, then only ASCII letters, digits and a few
    /// punctuation marks are kept, and runs of spaces become one.</summary>
    public static string sortField(string value) =>
        Keep(RemoveAccents(value), c => char.IsAsciiLetterOrDigit(c) || SortPunctuation.Contains(c));

    /// <summary>A DLC key: only the ASCII letters and digits.</summary>
    public static string dlcKey(string value) =>
        new((value ?? "").Where(char.IsAsciiLetterOrDigit).ToArray());

    /// <summary>Makes a sort name from a display name: a leading "The " is dropped from an artist
    /// name, and a leading "The ", "A " or "An " from a title or album name.</summary>
    public static string convertToSortField(FieldType fieldType)
    {
        string[] articles = fieldType.IsArtistName ? ["The "] : ["The ", "A ", "An "];
        string value = (fieldType.Item ?? "").Trim();
        foreach (var article in articles)
        {
            if (value.Length > article.Length && value.StartsWith(article, StringComparison.OrdinalIgnoreCase))
            {
                value = value[article.Length..];
                break;
            }
        }

        return sortField(value);
    }

    private static string RemoveAccents(string value) =>
        new string((value ?? "").Normalize(NormalizationForm.FormD)
            .Where(c => char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray())
            .Normalize(NormalizationForm.FormC);

    private static string Keep(string value, Func<char, bool> allowed)
    {
        var text = new StringBuilder();
        foreach (char c in value ?? "")
        {
            char k = char.IsWhiteSpace(c) ? ' ' : c;
            if (!allowed(k) || (k == ' ' && text.Length > 0 && text[^1] == ' '))
                continue;
            text.Append(k);
        }

        return text.ToString();
    }
}
