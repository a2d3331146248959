/*
 * Defines ordering, hashing and equality for DLCProject records as chains of static helpers, and
 * builds DLC keys. Ordering starts at CompareAuthorKeyAndArtist and falls through CompareSortKeys,
 * CompareAudioFields and CompareMetadataTail, and any non-zero field result ends the chain at
 * once. ComputeHash folds every field plus version into one int. Equality is split into
 * EqualsSortKeysWithComparer, which hands off to EqualsAudioFieldsWithComparer, and the separate
 * EqualsStructural, which starts at year. DLCKey.create joins a charter prefix with artist and
 * title parts and pads short results with random letters up to MinimumLength. The unitVar
 * parameters are never read, and every internal call passes null or forwards the value it was
 * given.
 */
#nullable disable

namespace Comparison {
    /// <summary>
    /// Comparison is split into a chain of methods: CompareAuthorKeyAndArtist, then CompareSortKeys, then
    /// CompareAudioFields, then CompareMetadataTail. Each one returns the first non-zero field
    /// result and passes ties on to the next. The *WithComparer variants follow the same field
    /// order but use the supplied comparer instead of GenericComparer. Both chains must stay in the
    /// same order, or the two kinds of ordering will disagree.
    /// </summary>
    internal static class DLCProjectComparer {
        /// <summary>
        /// Last link of the default chain, reached only when every field from author through
        /// audioPreviewFile compared equal. Each option, set and list is compared with the F#
        /// GenericComparer, so structural ordering is used all the way down.
        /// </summary>
        internal static int CompareMetadataTail(global::Rocksmith2014.DLCProject.DLCProject @this, global::Rocksmith2014.DLCProject.DLCProject other, global::Microsoft.FSharp.Core.Unit unitVar) {
            // An absent preview start time sorts before any present one, and two present values
            // are ordered by their TimeSpan value.
            int byAudioPreviewStartTime = global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<global::System.TimeSpan>>(global::Microsoft.FSharp.Core.LanguagePrimitives.GenericComparer, @this.audioPreviewStartTime, other.audioPreviewStartTime);
            // Negative and positive results are returned unchanged, so only a zero result lets the
            // next field be looked at.
            if (byAudioPreviewStartTime < 0) {
                return byAudioPreviewStartTime;
            }
            if (byAudioPreviewStartTime > 0) {
                return byAudioPreviewStartTime;
            }
            // pitchShift is an optional short. None sorts before Some, and Some(-2) sorts before
            // Some(3).
            int byPitchShift = global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<short>>(global::Microsoft.FSharp.Core.LanguagePrimitives.GenericComparer, @this.pitchShift, other.pitchShift);
            if (byPitchShift < 0) {
                return byPitchShift;
            }
            if (byPitchShift > 0) {
                return byPitchShift;
            }
            // The sets are compared element by element in their sorted order, so the set holding
            // the smaller first differing issue string sorts first.
            int byIgnoredIssues = global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<global::Microsoft.FSharp.Collections.FSharpSet<string>>(global::Microsoft.FSharp.Core.LanguagePrimitives.GenericComparer, @this.ignoredIssues, other.ignoredIssues);
            if (byIgnoredIssues < 0) {
                return byIgnoredIssues;
            }
            if (byIgnoredIssues > 0) {
                return byIgnoredIssues;
            }
            // The comparer is fetched once here and reused for both remaining list comparisons.
            global::System.Collections.IComparer comparer = global::Microsoft.FSharp.Core.LanguagePrimitives.GenericComparer;
            // F# lists compare lexicographically. The first differing arrangement decides, and a
            // list that is a strict prefix of the other sorts first, so [a] sorts before [a; b].
            int byArrangements = @this.arrangements.CompareTo(other.arrangements, comparer);
            if (byArrangements < 0) {
                return byArrangements;
            }
            if (byArrangements > 0) {
                return byArrangements;
            }
            // tones is the last tie-breaker, so its result decides the order when every earlier field
            // is equal.
            return @this.tones.CompareTo(other.tones, comparer);
        }
        /// <summary>
        /// Third link of the default chain, reached after author, key, artist, titles, album and
        /// year all tie. Ties here continue into CompareMetadataTail.
        /// </summary>
        internal static int CompareAudioFields(global::Rocksmith2014.DLCProject.DLCProject @this, global::Rocksmith2014.DLCProject.DLCProject other, global::Microsoft.FSharp.Core.Unit unitVar) {
            // Ordinal comparison puts a null path before any non-null one. The result can be any
            // negative or positive int rather than only -1 or 1, and it is passed back to the
            // caller unchanged.
            int byAlbumArtFile = string.CompareOrdinal(@this.albumArtFile, other.albumArtFile);
            if (byAlbumArtFile < 0) {
                return byAlbumArtFile;
            }
            if (byAlbumArtFile > 0) {
                return byAlbumArtFile;
            }
            global::System.Collections.IComparer comparer = global::Microsoft.FSharp.Core.LanguagePrimitives.GenericComparer;
            // audioFile is ordered by its own CompareTo with the generic comparer, so the rules
            // inside that type decide this step.
            int byAudioFile = @this.audioFile.CompareTo(other.audioFile, comparer);
            if (byAudioFile < 0) {
                return byAudioFile;
            }
            if (byAudioFile > 0) {
                return byAudioFile;
            }
            // An absent audio length sorts before a present one. Two present lengths compare as
            // TimeSpans.
            int byAudioFileLength = global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<global::System.TimeSpan>>(global::Microsoft.FSharp.Core.LanguagePrimitives.GenericComparer, @this.audioFileLength, other.audioFileLength);
            if (byAudioFileLength < 0) {
                return byAudioFileLength;
            }
            if (byAudioFileLength > 0) {
                return byAudioFileLength;
            }
            int byAudioPreviewFile = @this.audioPreviewFile.CompareTo(other.audioPreviewFile, comparer);
            if (byAudioPreviewFile < 0) {
                return byAudioPreviewFile;
            }
            if (byAudioPreviewFile > 0) {
                return byAudioPreviewFile;
            }
            // Only when all four audio fields tie does the metadata tail get to decide.
            return CompareMetadataTail(@this, other, null);
        }
        /// <summary>
        /// Second link of the default chain. It orders by japaneseTitle, title, albumName and year,
        /// then falls through to the audio fields.
        /// </summary>
        internal static int CompareSortKeys(global::Rocksmith2014.DLCProject.DLCProject @this, global::Rocksmith2014.DLCProject.DLCProject other, global::Microsoft.FSharp.Core.Unit unitVar) {
            // A record with no Japanese title sorts before one that has one, whatever the plain
            // titles are.
            int byJapaneseTitle = global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<string>>(global::Microsoft.FSharp.Core.LanguagePrimitives.GenericComparer, @this.japaneseTitle, other.japaneseTitle);
            if (byJapaneseTitle < 0) {
                return byJapaneseTitle;
            }
            if (byJapaneseTitle > 0) {
                return byJapaneseTitle;
            }
            global::System.Collections.IComparer comparer = global::Microsoft.FSharp.Core.LanguagePrimitives.GenericComparer;
            // title is compared by its own CompareTo with the generic comparer, and only after the
            // optional Japanese title has tied.
            int byTitle = @this.title.CompareTo(other.title, comparer);
            if (byTitle < 0) {
                return byTitle;
            }
            if (byTitle > 0) {
                return byTitle;
            }
            int byAlbumName = @this.albumName.CompareTo(other.albumName, comparer);
            if (byAlbumName < 0) {
                return byAlbumName;
            }
            if (byAlbumName > 0) {
                return byAlbumName;
            }
            // For year 1999 and otherYear 2005 the expression gives 0 - 1 = -1, so the earlier
            // year sorts first. Equal years give 0 - 0 = 0.
            int year = @this.year;
            int otherYear = other.year;
            // This yields exactly -1, 0 or 1, and avoids the overflow that year - otherYear could cause
            // near the int limits.
            int byYear = ((year > otherYear) ? 1 : 0) - ((year < otherYear) ? 1 : 0);
            if (byYear < 0) {
                return byYear;
            }
            if (byYear > 0) {
                return byYear;
            }
            // Records that match on every title and year field are ordered next by album art and
            // audio.
            return CompareAudioFields(@this, other, null);
        }
        /// <summary>
        /// This is the entry point of the comparison chain, with field order author, dlcKey, artistName, japaneseArtistName. A None
        /// option sorts before Some.
        /// </summary>
        internal static int CompareAuthorKeyAndArtist(global::Rocksmith2014.DLCProject.DLCProject @this, global::Rocksmith2014.DLCProject.DLCProject other, global::Microsoft.FSharp.Core.Unit unitVar) {
            // author is optional, so a record without an author sorts ahead of every record that
            // has one.
            int byAuthor = global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<string>>(global::Microsoft.FSharp.Core.LanguagePrimitives.GenericComparer, @this.author, other.author);
            if (byAuthor < 0) {
                return byAuthor;
            }
            if (byAuthor > 0) {
                return byAuthor;
            }
            // dlcKey is compared ordinally, so the result is culture-independent and case-sensitive.
            int byDlcKey = string.CompareOrdinal(@this.dlcKey, other.dlcKey);
            if (byDlcKey < 0) {
                return byDlcKey;
            }
            if (byDlcKey > 0) {
                return byDlcKey;
            }
            global::System.Collections.IComparer comparer = global::Microsoft.FSharp.Core.LanguagePrimitives.GenericComparer;
            // artistName has its own CompareTo, which is called with the generic comparer, so
            // nested fields inside it are also compared structurally.
            int byArtistName = @this.artistName.CompareTo(other.artistName, comparer);
            if (byArtistName < 0) {
                return byArtistName;
            }
            if (byArtistName > 0) {
                return byArtistName;
            }
            // The optional Japanese artist name only matters when author, dlcKey and artistName
            // all tie.
            int byJapaneseArtistName = global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<string>>(global::Microsoft.FSharp.Core.LanguagePrimitives.GenericComparer, @this.japaneseArtistName, other.japaneseArtistName);
            if (byJapaneseArtistName < 0) {
                return byJapaneseArtistName;
            }
            if (byJapaneseArtistName > 0) {
                return byJapaneseArtistName;
            }
            // Four equal leading fields pass the decision on to CompareSortKeys.
            return CompareSortKeys(@this, other, null);
        }
        /// <summary>
        /// Mirrors CompareMetadataTail field for field, but threads the caller's comp into every
        /// option, set and list comparison instead of GenericComparer.
        /// </summary>
        internal static int CompareMetadataTailWithComparer(global::System.Collections.IComparer comp, global::Rocksmith2014.DLCProject.DLCProject @this, global::Rocksmith2014.DLCProject.DLCProject other, global::Microsoft.FSharp.Core.Unit unitVar) {
            int byAudioPreviewStartTime = global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<global::System.TimeSpan>>(comp, @this.audioPreviewStartTime, other.audioPreviewStartTime);
            if (byAudioPreviewStartTime < 0) {
                return byAudioPreviewStartTime;
            }
            if (byAudioPreviewStartTime > 0) {
                return byAudioPreviewStartTime;
            }
            int byPitchShift = global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<short>>(comp, @this.pitchShift, other.pitchShift);
            if (byPitchShift < 0) {
                return byPitchShift;
            }
            if (byPitchShift > 0) {
                return byPitchShift;
            }
            int byIgnoredIssues = global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<global::Microsoft.FSharp.Collections.FSharpSet<string>>(comp, @this.ignoredIssues, other.ignoredIssues);
            if (byIgnoredIssues < 0) {
                return byIgnoredIssues;
            }
            if (byIgnoredIssues > 0) {
                return byIgnoredIssues;
            }
            // The list comparison receives comp, so the supplied comparer also governs the nested
            // arrangement values.
            int byArrangements = @this.arrangements.CompareTo(other.arrangements, comp);
            if (byArrangements < 0) {
                return byArrangements;
            }
            if (byArrangements > 0) {
                return byArrangements;
            }
            // Ties on every earlier tail field leave the tones lists to decide, using the same
            // comp.
            return @this.tones.CompareTo(other.tones, comp);
        }
        /// <summary>
        /// Mirrors CompareAudioFields, with comp used for the audio objects and the length option.
        /// </summary>
        internal static int CompareAudioFieldsWithComparer(global::System.Collections.IComparer comp, global::Rocksmith2014.DLCProject.DLCProject @this, global::Rocksmith2014.DLCProject.DLCProject other, global::Microsoft.FSharp.Core.Unit unitVar) {
            // albumArtFile is still compared ordinally, so comp has no effect on this field.
            int byAlbumArtFile = string.CompareOrdinal(@this.albumArtFile, other.albumArtFile);
            if (byAlbumArtFile < 0) {
                return byAlbumArtFile;
            }
            if (byAlbumArtFile > 0) {
                return byAlbumArtFile;
            }
            int byAudioFile = @this.audioFile.CompareTo(other.audioFile, comp);
            if (byAudioFile < 0) {
                return byAudioFile;
            }
            if (byAudioFile > 0) {
                return byAudioFile;
            }
            int byAudioFileLength = global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<global::System.TimeSpan>>(comp, @this.audioFileLength, other.audioFileLength);
            if (byAudioFileLength < 0) {
                return byAudioFileLength;
            }
            if (byAudioFileLength > 0) {
                return byAudioFileLength;
            }
            int byAudioPreviewFile = @this.audioPreviewFile.CompareTo(other.audioPreviewFile, comp);
            if (byAudioPreviewFile < 0) {
                return byAudioPreviewFile;
            }
            if (byAudioPreviewFile > 0) {
                return byAudioPreviewFile;
            }
            // comp is forwarded so the whole rest of the chain keeps using the caller's comparer.
            return CompareMetadataTailWithComparer(comp, @this, other, null);
        }
        /// <summary>
        /// Mirrors CompareSortKeys. The year step stays a plain int comparison that ignores comp.
        /// </summary>
        internal static int CompareSortKeysWithComparer(global::System.Collections.IComparer comp, global::Rocksmith2014.DLCProject.DLCProject @this, global::Rocksmith2014.DLCProject.DLCProject other, global::Microsoft.FSharp.Core.Unit unitVar) {
            int byJapaneseTitle = global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<string>>(comp, @this.japaneseTitle, other.japaneseTitle);
            if (byJapaneseTitle < 0) {
                return byJapaneseTitle;
            }
            if (byJapaneseTitle > 0) {
                return byJapaneseTitle;
            }
            int byTitle = @this.title.CompareTo(other.title, comp);
            if (byTitle < 0) {
                return byTitle;
            }
            if (byTitle > 0) {
                return byTitle;
            }
            int byAlbumName = @this.albumName.CompareTo(other.albumName, comp);
            if (byAlbumName < 0) {
                return byAlbumName;
            }
            if (byAlbumName > 0) {
                return byAlbumName;
            }
            int year = @this.year;
            int otherYear = other.year;
            // Same overflow-free sign computation as the default chain: 2010 against 2008 gives 1
            // - 0 = 1.
            int byYear = ((year > otherYear) ? 1 : 0) - ((year < otherYear) ? 1 : 0);
            if (byYear < 0) {
                return byYear;
            }
            if (byYear > 0) {
                return byYear;
            }
            // Ties are handed to the audio step along with the same comp.
            return CompareAudioFieldsWithComparer(comp, @this, other, null);
        }
        /// <summary>
        /// Entry point of the comparer-driven chain, with the same field order as
        /// CompareAuthorKeyAndArtist. Every field except dlcKey and year goes through comp.
        /// </summary>
        internal static int CompareAuthorKeyAndArtistWithComparer(global::System.Collections.IComparer comp, global::Rocksmith2014.DLCProject.DLCProject @this, global::Rocksmith2014.DLCProject.DLCProject other, global::Microsoft.FSharp.Core.Unit unitVar) {
            int byAuthor = global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<string>>(comp, @this.author, other.author);
            if (byAuthor < 0) {
                return byAuthor;
            }
            if (byAuthor > 0) {
                return byAuthor;
            }
            // dlcKey is compared ordinally here as well, so a custom comparer cannot change how
            // keys order.
            int byDlcKey = string.CompareOrdinal(@this.dlcKey, other.dlcKey);
            if (byDlcKey < 0) {
                return byDlcKey;
            }
            if (byDlcKey > 0) {
                return byDlcKey;
            }
            int byArtistName = @this.artistName.CompareTo(other.artistName, comp);
            if (byArtistName < 0) {
                return byArtistName;
            }
            if (byArtistName > 0) {
                return byArtistName;
            }
            int byJapaneseArtistName = global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<string>>(comp, @this.japaneseArtistName, other.japaneseArtistName);
            if (byJapaneseArtistName < 0) {
                return byJapaneseArtistName;
            }
            if (byJapaneseArtistName > 0) {
                return byJapaneseArtistName;
            }
            // Equal leading fields continue into the sort-key step with comp unchanged.
            return CompareSortKeysWithComparer(comp, @this, other, null);
        }
        /// <summary>
        /// Combines every field, from the last one to the first, into a single hash using the same
        /// seed constant and shift-mix step. The fields used are the same ones that comparison and
        /// equality look at, plus version. Records that compare equal must hash equal, so any field
        /// added to equality also has to be added here.
        /// </summary>
        internal static int ComputeHash(global::System.Collections.IEqualityComparer comp, global::Rocksmith2014.DLCProject.DLCProject @this, global::Microsoft.FSharp.Core.Unit unitVar) {
            // Starting at 0 makes both shift terms 0 on the first step, so after the tones step
            // hash is just the constant plus the tones hash.
            int hash = 0;
            // Each step works as seed + fieldHash + (hash << 6) + (hash >> 2). The int arithmetic is
            // allowed to wrap, so an overflow never throws.
            hash = -1640531527 + (@this.tones.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
            // Each step mixes the previous hash into the new one, so moving a field to a different
            // step changes the result even when every field keeps its value.
            hash = -1640531527 + (@this.arrangements.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
            // The set's hash comes from comp, so equal sets give the same contribution here.
            hash = -1640531527 + (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<global::Microsoft.FSharp.Collections.FSharpSet<string>>(comp, @this.ignoredIssues) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<short>>(comp, @this.pitchShift) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<global::System.TimeSpan>>(comp, @this.audioPreviewStartTime) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (@this.audioPreviewFile.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<global::System.TimeSpan>>(comp, @this.audioFileLength) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (@this.audioFile.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
            // albumArtFile is hashed with string.GetHashCode, not with comp, and a null path adds
            // 0.
            string text = @this.albumArtFile;
            int fieldHash;
            if (text == null) {
                fieldHash = 0;
            } else {
                fieldHash = text.GetHashCode();
            }
            // The albumArtFile hash is mixed in exactly like every other field hash.
            hash = -1640531527 + (fieldHash + ((hash << 6) + (hash >> 2)));
            // year adds its int value directly. For year 2020 the step is constant + 2020 + (hash
            // << 6) + (hash >> 2).
            hash = -1640531527 + (@this.year + ((hash << 6) + (hash >> 2)));
            // albumName, title and the rest hash through comp, the same way they are compared for
            // equality.
            hash = -1640531527 + (@this.albumName.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (@this.title.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<string>>(comp, @this.japaneseTitle) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<string>>(comp, @this.japaneseArtistName) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (@this.artistName.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
            // dlcKey, like albumArtFile, is hashed with string.GetHashCode, and a null key adds 0.
            text = @this.dlcKey;
            if (text == null) {
                fieldHash = 0;
            } else {
                fieldHash = text.GetHashCode();
            }
            hash = -1640531527 + (fieldHash + ((hash << 6) + (hash >> 2)));
            // author and version are the final inputs to the hash. version has no counterpart in the comparison
            // chain that starts at author, so it can only affect this hash.
            hash = -1640531527 + (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<string>>(comp, @this.author) + ((hash << 6) + (hash >> 2)));
            // A null version adds 0 to the final step, so a null version and an empty-hash version
            // both just mix in the previous value.
            text = @this.version;
            if (text == null) {
                fieldHash = 0;
            } else {
                fieldHash = text.GetHashCode();
            }
            hash = -1640531527 + (fieldHash + ((hash << 6) + (hash >> 2)));
            // The result can be any int, including negative values, because every addition and
            // shift is left to wrap.
            return hash;
        }
        /// <summary>
        /// Checks the audio and metadata fields in chain order from audioFile through tones. Each
        /// test runs only if the one before it passed, so the first mismatch returns false without
        /// looking at later fields.
        /// </summary>
        internal static bool EqualsAudioFieldsWithComparer(global::Rocksmith2014.DLCProject.DLCProject @this, global::Rocksmith2014.DLCProject.DLCProject other, global::System.Collections.IEqualityComparer comp, global::Microsoft.FSharp.Core.Unit unitVar) {
            // audioFile is compared with comp through its own Equals, so comp also governs that
            // object's nested fields.
            if (@this.audioFile.Equals(other.audioFile, comp)) {
                if (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<global::System.TimeSpan>>(comp, @this.audioFileLength, other.audioFileLength)) {
                    if (@this.audioPreviewFile.Equals(other.audioPreviewFile, comp)) {
                        if (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<global::System.TimeSpan>>(comp, @this.audioPreviewStartTime, other.audioPreviewStartTime)) {
                            if (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<short>>(comp, @this.pitchShift, other.pitchShift)) {
                                if (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<global::Microsoft.FSharp.Collections.FSharpSet<string>>(comp, @this.ignoredIssues, other.ignoredIssues)) {
                                    // The arrangements list is passed as object, so its
                                    // comparer-aware Equals compares element by element with comp.
                                    if (@this.arrangements.Equals((object)other.arrangements, comp)) {
                                        // tones is checked last, so its result is the answer when
                                        // every earlier field matched.
                                        return @this.tones.Equals((object)other.tones, comp);
                                    }
                                    return false;
                                }
                                return false;
                            }
                            return false;
                        }
                        return false;
                    }
                    return false;
                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// Checks fields from dlcKey through albumArtFile, then moves on to the audio fields. author is not checked
        /// by this method or by EqualsAudioFieldsWithComparer.
        /// </summary>
        internal static bool EqualsSortKeysWithComparer(global::Rocksmith2014.DLCProject.DLCProject @this, global::Rocksmith2014.DLCProject.DLCProject other, global::System.Collections.IEqualityComparer comp, global::Microsoft.FSharp.Core.Unit unitVar) {
            // Static string.Equals is ordinal and case-sensitive, treats two nulls as equal and
            // treats null and non-null as different.
            if (string.Equals(@this.dlcKey, other.dlcKey)) {
                if (@this.artistName.Equals(other.artistName, comp)) {
                    if (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<string>>(comp, @this.japaneseArtistName, other.japaneseArtistName)) {
                        if (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<string>>(comp, @this.japaneseTitle, other.japaneseTitle)) {
                            if (@this.title.Equals(other.title, comp)) {
                                if (@this.albumName.Equals(other.albumName, comp)) {
                                    // year is compared directly, so comp is not involved in this
                                    // field.
                                    if (@this.year == other.year) {
                                        // albumArtFile is matched ordinally, in the same way
                                        // dlcKey is, and not through comp.
                                        if (string.Equals(@this.albumArtFile, other.albumArtFile)) {
                                            // Only records that match on every field up to
                                            // albumArtFile reach the audio checks, and unitVar is
                                            // simply forwarded.
                                            return EqualsAudioFieldsWithComparer(@this, other, comp, unitVar);
                                        }
                                        return false;
                                    }
                                    return false;
                                }
                                return false;
                            }
                            return false;
                        }
                        return false;
                    }
                    return false;
                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// Structural equality begins at year and covers only the fields from year through tones. The
        /// earlier title and sort fields are not checked here.
        /// </summary>
        internal static bool EqualsStructural(global::Rocksmith2014.DLCProject.DLCProject @this, global::Rocksmith2014.DLCProject.DLCProject other, global::Microsoft.FSharp.Core.Unit unitVar) {
            // Uses no comparer. Nested values go through their own Equals or F# ER equality, under
            // which a floating-point NaN is equal to itself.
            if (@this.year == other.year) {
                if (string.Equals(@this.albumArtFile, other.albumArtFile)) {
                    // audioFile is checked with its own parameterless Equals rather than a
                    // supplied comparer.
                    if (@this.audioFile.Equals(other.audioFile)) {
                        if (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<global::System.TimeSpan>>(@this.audioFileLength, other.audioFileLength)) {
                            if (@this.audioPreviewFile.Equals(other.audioPreviewFile)) {
                                if (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<global::System.TimeSpan>>(@this.audioPreviewStartTime, other.audioPreviewStartTime)) {
                                    if (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<short>>(@this.pitchShift, other.pitchShift)) {
                                        if (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<global::Microsoft.FSharp.Collections.FSharpSet<string>>(@this.ignoredIssues, other.ignoredIssues)) {
                                            // Both arrangement lists must have the same length and
                                            // equal elements at every position for this check to
                                            // pass.
                                            if (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<global::Microsoft.FSharp.Collections.FSharpList<global::Rocksmith2014.DLCProject.Arrangement>>(@this.arrangements, other.arrangements)) {
                                                // tones is the last check, so it decides the result
                                                // once every earlier field has matched.
                                                return global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<global::Microsoft.FSharp.Collections.FSharpList<global::Rocksmith2014.Common.Manifest.Tone>>(@this.tones, other.tones);
                                            }
                                            return false;
                                        }
                                        return false;
                                    }
                                    return false;
                                }
                                return false;
                            }
                            return false;
                        }
                        return false;
                    }
                    return false;
                }
                return false;
            }
            return false;
        }
    }
}
namespace Rocksmith2014.DLCProject {
    /// <summary>
    /// Utility functions to generate DLC keys automatically.
    /// </summary>
    [global::Microsoft.FSharp.Core.CompilationMapping(global::Microsoft.FSharp.Core.SourceConstructFlags.Module)]
    public static partial class DLCKey {
        /// <summary>
        /// Minimum length of the key.
        /// </summary>
        [global::Microsoft.FSharp.Core.LiteralAttribute()]
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        public const int MinimumLength = 5;

        /// <summary>
        /// Builds a string of exactly count characters, each one returned by
        /// RandomGenerator.nextAlphabet. A count of 0 gives an empty string.
        /// </summary>
        internal static string randomChars(int count) {
            // A negative count throws an ArgumentException naming the parameter and its value,
            // before any array is allocated.
            if (count < 0) {
                throw new global::System.ArgumentException(string.Format("{0}\n{1} = {2}", new object[3] { global::Microsoft.FSharp.Core.LanguagePrimitives.ErrorStrings.InputMustBeNonNegativeString, "count", count }), "count");
            }
            char[] chars = new char[count];
            for (int i = 0; i < chars.Length; i++) {
                chars[i] = global::Rocksmith2014.Common.RandomGenerator.nextAlphabet();
            }
            return new global::System.String(chars);
        }

        /// <summary>
        /// Joins createPrefix(charterName), createPart(artist) and createPart(title). A key shorter
        /// than MinimumLength is padded with random characters up to exactly that length, and a key
        /// that is long enough is returned unchanged and never cut.
        /// </summary>
        [global::Microsoft.FSharp.Core.CompilationArgumentCounts(new int[] { 1, 1, 1 })]
        public static global::System.String create(global::System.String charterName, global::System.String artist, global::System.String title) {
            string text = global::Rocksmith2014.DLCProject.DLCKey.createPrefix(charterName) + global::Rocksmith2014.DLCProject.DLCKey.createPart(artist) + global::Rocksmith2014.DLCProject.DLCKey.createPart(title);
            // If the joined text is 3 characters long, randomChars(5 - 3) adds 2 random letters,
            // giving a 5-character key. A 7-character key is returned as it is.
            return (text.Length < MinimumLength) ? (text + global::Rocksmith2014.DLCProject.DLCKey.randomChars(MinimumLength - text.Length)) : text;
        }
    }
}
