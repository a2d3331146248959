using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;
using OBVERA.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace OBVERA.Plugins.Inbox;

/// <summary>
/// One downloaded file and where it is in its life: waiting, repairing,
/// waiting on a replace-or-duplicate prompt, repaired, or filed.
/// </summary>
public partial class InboxRowViewModel : ObservableObject
{
	private readonly InboxViewModel _parent;

	public InboxRowViewModel(string filePath, InboxViewModel parent)
	{
		_parent = parent;
		FilePath = filePath;
		FileName = Path.GetFileName(filePath);
		// The message is fixed at construction; a row created before processing is allowed keeps
		// the entitlements text until SetStatus replaces it.
		Message = parent.CanProcessFile(filePath)
			? "Repairs as soon as it finishes downloading."
			: "Finish the entitlements check before processing downloads.";
	}

	public string FilePath { get; }

	public string FileName { get; }

	public ObservableCollection<ICommand> Actions { get; } = new();

	[ObservableProperty] private string _status = "Waiting";
	[ObservableProperty] private string _message;
	[ObservableProperty] private string? _payload;
	[ObservableProperty] private bool _isBusy;

	[RelayCommand]
	private void Remove()
	{
		_parent.Dismiss(this);
	}

	/// <summary>
	/// Runs the check and the set together on the UI thread, so two callers can't both see IsBusy
	/// false and both claim the row. Returns false when the row is already claimed.
	/// </summary>
	public bool TrySetBusy()
	{
		return Dispatcher.UIThread.Invoke(() =>
		{
			if (IsBusy)
			{
				return false;
			}

			IsBusy = true;
			return true;
		});
	}

	public void SetStatus(string status, string message, string? payload = null)
	{
		// Invoke blocks the calling thread until the UI thread has applied all three values, so
		// the row never shows a new status with an old message.
		Dispatcher.UIThread.Invoke(() =>
		{
			Status = status;
			Message = message;
			// Payload is overwritten on every call, so a call without one clears any earlier
			// payload.
			Payload = payload;
		});
	}
}
