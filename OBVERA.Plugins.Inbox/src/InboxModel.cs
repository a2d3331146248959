using System;
using System.IO;
using System.Text;
using OBVERA.Core;
using OBVERA.Core.CDLC;
using OBVERA.Core.CDLC.Models;
using OBVERA.Core.Files;
using OBVERA.Core.Logging;
using Newtonsoft.Json;

namespace OBVERA.Plugins.Inbox;

/// <summary>
/// The download repair run: preset index fixes, play stat presets, and the
/// in-place up-track repack, in one pass over a file.
///
/// The GUI and the command-line repair both call RepairFile, so the two
/// front ends can't drift apart.
/// </summary>
public class InboxModel
{
	/// <summary>
	/// Returns RepairFailed as soon as ErrorHandler reports an error at one of its checkpoints;
	/// later steps then do not run. The backup copy is made before any rewrite.
	/// </summary>
	public InboxResult RepairFile(string filePath, InboxSettings settings, ILogger? logger)
	{
		FileNode file = new FileNode(filePath, logger);
		file.Extract();

		bool cFlags = file.PSARC?.CustomArncFlags == true;
		string indexFlags = cFlags ? "Y" : "N";
		logger?.Log(Messages.MessageType.Data,
			$"  :: {Path.GetFileName(filePath)} uses custom ARC index flags: {indexFlags}");
		// Pre-write mode skips the in-place write and the stash, and keeps the in-memory version
		// fields unchanged.
		bool preWrite = settings.ForcePreWrite || IsPreWriteArchive(file);

		if (ErrorHandler.ErrorsOccurred())
		{
			return new InboxResult(InboxOutcome.RepairFailed, VersionBlock.None,
				"Couldn't read the archive");
		}

		// Work out the intended version block before writing anything.
		VersionBlock uptrack = ComputeUptrackBlock(file.DLCName, filePath,
			settings.TreatAsThrough, logger);
		// A version counts as changed only when an up-track block exists and any of its three
		// parts differs from the file's current version.
		bool versionChanged = uptrack.HasBlock &&
			(uptrack.Major != file.DLCVersionMaj ||
			 uptrack.Minor != file.DLCVersionMin ||
			 uptrack.Build != file.DLCVersionBld);

		string backup = BackupRules.FolderFor(file.DLCName, file.DLCVersionMaj);
		Directory.CreateDirectory(backup);

		// Back up first only when something is actually going to be rewritten.
		if (settings.HasFixes || settings.PlayStats.HasFlag(CDLC.PlayStatsChoice.FixArrangementNames) ||
		    versionChanged || file.PAAT.Count > 0 || file.Vocals.Count > 0 ||
		    file.CDLC.Manifests.Count > 0)
		{
			// File.Copy throws if a .org of the same name is already in the backup folder, so a
			// second repair of the same file name fails here.
			File.Copy(filePath, Path.Combine(backup, Path.GetFileNameWithoutExtension(filePath) + ".org"));
		}

		// Repair steps carry their own presets, settled when downloads
		// processing was set up, so sections stay out of the GUI's way.
		file.ApplyRepairPresets();

		// Only the two play-stat flags are kept; any other bits in the setting are dropped before
		// ApplyPlayStats.
		CDLC.PlayStatsChoice playStats = settings.PlayStats & (
			CDLC.PlayStatsChoice.KeepArrangementIDs |
			CDLC.PlayStatsChoice.FixArrangementNames);

		if (playStats != CDLC.PlayStatsChoice.None)
		{
			playStats = CDLC.ApplyPlayStats(file, playStats, logger);
		}

		if (ErrorHandler.ErrorsOccurred())
		{
			return new InboxResult(InboxOutcome.RepairFailed, VersionBlock.None,
				"An error stopped the repair");
		}

		ToolkitBlock toolkit = RefreshToolkitBlock(file);

		// Write in place after a backup. Gated on the same works-check the
		// repack uses, except in pre-write mode, where this is the last
		// chance for a copy that predates the repack regime.
		bool wroBefore = file.WroUseWwiseAudio;
		string wroLabel = wroBefore ? "Y" : "N";
		string? extractDir = null;

		if (!preWrite)
		{
			// The flag is cleared only for version majors of 2026 or later; for older files
			// wroLabel stays at its first value.
			if (wroBefore && file.DLCVersionMaj >= 2026)
			{
				if (file.WroUseWwiseAudio)
				{
					file.WroUseWwiseAudio = false;
					wroLabel = "Y>N";
				}
				else
				{
					logger?.Log(Messages.MessageType.Error, $"  ** {file.FileName}, " +
						"WroUseWwiseAudioFiles flag stays Y: no PSARC.json, no [uptrack] (re-export from RS Tools)");
				}
			}

			// Before the write, because writing the archive is what frees
			// the file handle DLCPackageData.ShowPackage needs.
			extractDir = DerivedSongs.CapturePackageData(file);

			// Track rejection actions are part of an up-track step, so the
			// downloads pipeline follows the same contract as the repack.
			if (uptrack.HasBlock && !ErrorHandler.ErrorsOccurred())
			{
				// The delete-or-replicate choice comes straight from the settings; it runs only
				// when there is an up-track block and no earlier error.
				UptrackPackage.CorrectTracks(DLCPackageData.DefaultSongsInfo(file.DLCName),
					file, settings.DeleteTrackRejections ? BadSongsAction.Delete : BadSongsAction.Replicate);
			}

			if (!ErrorHandler.ErrorsOccurred())
			{
				file.Save();
			}
		}
		else
		{
			logger?.Log(Messages.MessageType.Data,
				$"  :: {file.FileName} CDLC is too old to support uptrack");
		}

		if (ErrorHandler.ErrorsOccurred())
		{
			return new InboxResult(InboxOutcome.RepairFailed, VersionBlock.None,
				"An error stopped the repair");
		}

		DerivedSongs.Apply(file, extractDir, backup);

		// The uptrack version block is applied after the patch in
		// pre-write mode, since COMREMASTERED sits past the 0x20
		// manifest-size field the patch would corrupt.
		if (versionChanged)
		{
			// Stash the pre-update block first so it gets restored and
			// surfaces as a difference right after it.
			if (!preWrite)
			{
				CDLCBackups.StashVersionIfChanged(file.DLCName,
					new VersionEntry(file.DLCVersionMaj, file.DLCVersionMin, file.DLCVersionBld),
					settings.ArchiveRoot);
			}

			// Always written with live false, so the archive form of the label is used here.
			RewriteVersionBlock(filePath, uptrack, false);

			if (!preWrite)
			{
				// Updated only after the block on disk is rewritten, so the stash above records
				// the old version.
				file.DLCVersionMaj = uptrack.Major;
				file.DLCVersionMin = uptrack.Minor;
				file.DLCVersionBld = uptrack.Build;
			}
		}

		// OBVERA's byte patches (app id, sn-version, volume, track rejections)
		// lie about the PSARC size, which most CDLC loaders check against
		// the real file and reject on from 2021 onward.
		bool preFix = CorrectSizeFields(filePath);
		// The second call runs on the file the first call already fixed. Label: N means nothing
		// needed fixing, Y means both calls changed something, F means only the first did.
		bool postFix = CorrectSizeFields(filePath);
		string sizeLabel = !preFix ? "N" : postFix ? "Y" : "F";

		string message = $"{file.DLCName}  " +
			$"flags {indexFlags}>{indexFlags}  wro {wroLabel}  " +
			$"sn {file.SNVersion}>{file.SNVersion}  toolkit {toolkit.Versions}  size {sizeLabel}  " +
			$"ver {file.SongVolume}>{file.SongVolume}";

		return new InboxResult(InboxOutcome.Repaired, uptrack, message);
	}

	/// <summary>
	/// Version block for the repack, mirroring the up-track step: backed
	/// off by one tick when 2020 files the top track, and to zero when
	/// chart problems need manual fixes.
	/// </summary>
	private VersionBlock ComputeUptrackBlock(string dlcName, string filePath, bool treatAsThrough, ILogger? logger)
	{
		// Returns no block when the name has no override, which turns off every version-related
		// step in RepairFile.
		if (!UptrackOverrides.TryFor(dlcName, out EVersion capYear))
		{
			return VersionBlock.None;
		}

		EVersion filedYear = GameVersion.GetLastTrackVersionPrior(
			EVersion.RS2020, GameVersion.GetDLCTrackList(dlcName));

		var (step, manual) = UptrackPackage.CheckArrangementLevels(
			UptrackPackage.DefaultSongsInfo(dlcName), treatAsThrough);

		return VersionBlock.PredictTop(capYear, filedYear, step, manual);
	}

	/// <summary>
	/// Writes a COMREMASTERED version block: packed as DD.MM.YY for the
	/// live game (which opens the CDLC in its current state), or as a
	/// third numeric group, .N, for the archive. Adding the group moves
	/// the tag sectionSize value and the header size field, so both are
	/// fixed up here.
	/// </summary>
	public static void RewriteVersionBlock(string psarc, VersionBlock block, bool live)
	{
		const string tag = "COMREMASTERED";

		using FileStream fs = new FileStream(psarc, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
		// The tag is looked for as UTF-16 bytes, two per character; if it is missing the file is
		// left untouched.
		int tagPos = fs.FindFirst(Encoding.Unicode.GetBytes(tag));

		if (tagPos < 0)
		{
			return;
		}

		string label = block.ToString(live);
		// The label starts 8 bytes after the tag's 26 UTF-16 bytes (13 characters).
		int labelPos = tagPos + (tag.Length * 2) + 8;
		// Both buffers are sized from the new label, so the lengths compared below are always
		// equal and the grow branch is not reached from here.
		byte[] oldLabel = new byte[(label.Length * 2) + 1];
		byte[] newLabel = new byte[(label.Length * 2) + 1];

		fs.Position = labelPos;
		fs.Read(oldLabel, 0, oldLabel.Length);

		for (int i = 0; i < label.Length; i++)
		{
			// Writes only the low byte of each character into the even slots, so labels are
			// limited to single-byte characters.
			newLabel[i * 2] = (byte)label[i];
		}

		// A label grows the block by one group (+4 bytes). A ".0" version
		// packs to a two-character label with a different length byte, so
		// that swap is what keeps Rocksmith's read of the block in step.
		if (newLabel.Length == oldLabel.Length)
		{
			fs.Position = labelPos;
			fs.Write(newLabel, 0, newLabel.Length);
		}
		else
		{
			// Shifts everything after the label by delta bytes and then adds delta to the header
			// field at offset 12 and to the section size 52 bytes before the tag.
			int delta = newLabel.Length - oldLabel.Length;
			byte[] file = new byte[fs.Length];
			fs.Position = 0;
			fs.Read(file, 0, file.Length);

			// The whole file is read into memory first, because SetLength and the rewrite would
			// otherwise overwrite bytes not yet copied.
			fs.SetLength(fs.Length + delta);
			fs.Position = 0;
			fs.Write(file, 0, labelPos);
			fs.Write(newLabel, 0, newLabel.Length);
			fs.Write(file, labelPos + newLabel.Length, file.Length - labelPos - newLabel.Length);

			byte[] header = new byte[4];
			fs.Position = 12;
			fs.Read(header, 0, 4);

			fs.Position = 12;
			fs.Write(BitConverter.GetBytes(BitConverter.ToUInt32(header, 0) + delta), 0, 4);

			int sectionPos = tagPos - 52;
			fs.Position = sectionPos;
			fs.Read(header, 0, 4);

			fs.Position = sectionPos;
			fs.Write(BitConverter.GetBytes(BitConverter.ToUInt32(header, 0) + delta), 0, 4);
		}

		// Opening dont_suspend clears the other timestamp fields; restore
		// the date Rocksmith stamped in the tag.
		fs.Position = tagPos + (tag.Length * 2) + 4;
		byte[] dateBytes = new byte[4];
		fs.Read(dateBytes, 0, 4);
		// The date is read 4 bytes past the tag's end, then copied 28 bytes before the tag and 12
		// bytes past the tag's end.
		uint date = BitConverter.ToUInt32(dateBytes, 0);

		fs.Position = tagPos - 28;
		fs.Write(BitConverter.GetBytes(date), 0, 4);
		fs.Position = tagPos + (tag.Length * 2) + 12;
		fs.Write(BitConverter.GetBytes(date), 0, 4);
	}

	/// <summary>
	/// Rebuilds the [toolkit version] file from the header. Packages from
	/// before the toolkit era have no version stamp to refresh.
	/// </summary>
	private ToolkitBlock RefreshToolkitBlock(FileNode file)
	{
		// Returns no block when there is no header version or no toolkit entry, and the toolkit
		// data is left as it was.
		if (string.IsNullOrEmpty(file.HeaderVersion) || file.ToolkitVersion == null)
		{
			return ToolkitBlock.None;
		}

		string legacy = file.ToolkitVersion.Version;
		// The timestamp is UTC, so the stamp and the returned yyyyMMddHHmm string can differ from
		// local time.
		DateTime built = DateTime.UtcNow;

		UToolkitInfo info = new UToolkitInfo
		{
			Author = "sample-author",
			PackageVersion = file.HeaderVersion,
			PackageRating = file.PackageRating,
			ToolkitVersion = $"{file.DLCName} Version {file.HeaderVersion}, " +
				$"{built.Month:00}-{built.Day:00}-{built.Year}-{built.Hour:00}{built.Minute:00}",
			Comment = " }"
		};

		// The serialized JSON plus a newline replaces the old text. Reinitializing, flagging the
		// entry and calling SetData make it part of the next save.
		file.ToolkitVersion.Version = JsonConvert.SerializeObject(info, Formatting.None) + "\n ";
		file.ToolkitVersion.InitJsonData();
		file.ToolkitVersion.ModifiedFlag = true;
		file.ToolkitVersion.SetData();

		return new ToolkitBlock($"{legacy} > {file.HeaderVersion}", built.ToString("yyyyMMddHHmm"));
	}

	private bool IsPreWriteArchive(FileNode file)
	{
		// Versions from 2020 on are supported, as is exactly 2019.1.0; 2019.1.1 counts as
		// pre-write.
		bool supported = file.DLCVersionMaj >= 2020 ||
			(file.DLCVersionMaj == 2019 && file.DLCVersionMin == 1 && file.DLCVersionBld == 0);

		return !supported;
	}

	/// <summary>
	/// Recomputes the two size fields OBVERA's byte patches invalidate, in
	/// archive-relative terms: the 228 bytes before the TOC offset, and
	/// the tag section size. Returns true when either needed fixing.
	///
	/// The invariant this relies on: the archive size is always the TOC
	/// start plus the header's last 4 bytes (already corrected by
	/// FileNode's TOC step), i.e. TOC size = length - 0x20 - header[28:32].
	/// </summary>
	public static bool CorrectSizeFields(string psarc)
	{
		using FileStream fs = new FileStream(psarc, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

		uint headerLen = fs.ReadUInt32(28);
		// For example, a 1,000,000-byte file with 228 at offset 28 gives a TOC size of 1,000,000 -
		// 32 - 228 = 999,740. A file shorter than 32 plus the header length would wrap around in
		// the unsigned subtraction.
		uint correctTocSize = (uint)fs.Length - 0x20 - headerLen;
		bool changed = false;

		fs.Position = 56;
		// Only rewritten when it differs, so a second call on a corrected file leaves this field
		// unchanged.
		if (fs.ReadUInt32() != correctTocSize)
		{
			fs.Position = 56;
			fs.Write(BitConverter.GetBytes(correctTocSize), 0, 4);
			changed = true;
		}

		// Tag section's archive-relative offset is a constant 0x9C (0x11C
		// file offset, uncompressed header).
		const string tag = "COMREMASTERED";
		const int tagArchiveOffset = 0x9C;
		uint archiveSize = (uint)fs.Length - 0x20;

		byte[] marker = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
			0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
			0xFF, 0xFF, 0x00, 0x00, 0x00, 0x00 };
		// The section size is only written when the marker lies at or past 0x9C. FindFirst's
		// result is compared to that value as a raw stream position.
		int markerPos = fs.FindFirst(marker);

		if (markerPos >= tagArchiveOffset)
		{
			int tagPos = fs.FindFirst(Encoding.Unicode.GetBytes(tag));

			if (tagPos >= 0)
			{
				fs.Position = tagPos - 52;
				// This sets changed to true whenever the tag is found, even when the value written
				// is already correct.
				fs.Write(BitConverter.GetBytes(archiveSize - (uint)tagArchiveOffset), 0, 4);
				changed = true;
			}
		}

		return changed;
	}
}
