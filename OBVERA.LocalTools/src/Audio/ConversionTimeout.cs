namespace OBVERA.LocalTools.Audio;

/// <summary>
/// How long an external converter may run before it is stopped.
///
/// The budget grows with the file's size, at a fixed number of seconds per megabyte,
/// between <see cref="Minimum"/> and <see cref="Maximum"/>.
/// </summary>
internal static class ConversionTimeout
{
	internal static readonly TimeSpan Minimum = TimeSpan.FromSeconds(30);

	internal static readonly TimeSpan Maximum = TimeSpan.FromMinutes(5);

	private const double SecondsPerMegabyte = 6.0;

	/// <summary>
	/// The ceiling for a file of this size. An unreadable file is judged at <see cref="Minimum"/>.
	/// </summary>
	internal static TimeSpan For(string path)
	{
		long bytes;
		try
		{
			bytes = new FileInfo(path).Length;
		}
		catch (Exception)
		{
			// A file that can't be read, including a missing one, gets the shortest budget.
			return Minimum;
		}
		return ForSize(bytes);
	}

	internal static TimeSpan ForSize(long bytes)
	{
		// Example: a 10 MB file gives 30 s + 60 s = 90 s; anything from 45 MB up is capped at 5
		// minutes.
		TimeSpan span = Minimum + TimeSpan.FromSeconds((bytes / (1024.0 * 1024.0)) * SecondsPerMegabyte);
		return span > Maximum ? Maximum : span;
	}
}
