namespace OBVERA.UserInterface.ViewModels;

using OBVERA.Core.Entities;
using OBVERA.LocalTools.Tags;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

/// <summary>Create, rename, colour and delete tags, and say which songs wear them.</summary>
/// <remarks>
/// <para>
/// Two entry points share this one dialog. With no songs it only manages the tag list. With songs
/// each tag gets a tick box, left in the middle state when only some of the songs have it.
/// </para>
/// <para>
/// Deleting a tag takes it off every song that has it.
/// </para>
/// </remarks>
public partial class TagEditorDialogViewModel : ViewModelBase
{
    private readonly TagService _tagService;
    private IReadOnlyList<Song> _songs;
    private readonly List<TagEditorRow> _deleted;

    public TagEditorDialogViewModel(TagService tagService)
    {
        _tagService = tagService;
        _songs = [];
        _deleted = [];

        this.Tags = [];
        this.NewTagName = string.Empty;
    }

    public ObservableCollection<TagEditorRow> Tags { get; }

    /// <summary>The colours a new tag gets, in order, so they don't all land on the same one.</summary>
    private static readonly string[] NewTagColors =
    [
        "#FF1E8BC3", // blue
        "#FF38C172", // green
        "#FFF0C05A", // yellow
        "#FFF08A8A", // red
        "#FF5FD0BD", // teal
        "#FFD78BD4", // pink
        "#FFF2A27A", // orange
        "#FFAFC2D4", // grey
    ];

    [ObservableProperty]
    public partial string NewTagName { get; set; }

    [ObservableProperty]
    public partial string? ErrorText { get; set; }

    /// <summary>True when the gesture is aimed at a set of songs rather than one.</summary>
    public bool HasSongs => this._songs.Count > 0;

    public bool HasError => !string.IsNullOrEmpty(this.ErrorText);

    public bool HasNoTags => this.Tags.Count == 0;

    public string Title => this.HasSongs ? "Tags" : "Manage tags";

    public string Subtitle => this._songs.Count switch
    {
        0 => "Create, rename or delete tags. Deleting a tag takes it off every song.",
        1 => $"Tick the tags for {this._songs[0].ArtistName.Value} - {this._songs[0].Title.Value}.",
        var n => $"Tick the tags for the {n:N0} selected songs. " +
                 "A dash means some of them have it.",
    };

    /// <summary>Called after the rows have been applied. Supplied by the host of the dialog.</summary>
    public Func<Task>? OnSave { get; set; }

    public Action? OnCancel { get; set; }

    /// <summary>Show the user tags, and with <paramref name="songs"/>, which of those the songs wear.</summary>
    public void Load(IReadOnlyList<Song> songs)
    {
        this._songs = songs;
        this._deleted.Clear();
        this.Tags.Clear();

        // How many of the songs carry each user tag.
        var counts = songs
            .SelectMany(s => this._tagService.GetUserTags(s).Select(t => t.Id).Distinct())
            .GroupBy(id => id)
            .ToDictionary(g => g.Key, g => g.Count());

        foreach (var usage in this._tagService.GetUserTagsWithCounts())
        {
            // Tags that none of the songs carry are missing from counts and read as 0.
            var carried = counts.GetValueOrDefault(usage.Tag.Id);

            // With no songs there are no ticks at all, so none of them are starting true.
            bool? wears = songs.Count == 0
                ? false
                : carried == 0 ? false : carried == songs.Count ? true : null;

            // OriginalChecked keeps the starting state so Apply can tell which rows the user
            // changed.
            this.Tags.Add(new TagEditorRow
            {
                Id = usage.Tag.Id,
                OriginalName = usage.Tag.Name,
                Name = usage.Tag.Name,
                SongCount = usage.SongCount,
                OriginalChecked = wears,
                IsChecked = wears,
            });
        }

        // Load swaps the song set, and these properties are computed from it, so nothing else
        // raises their change.
        this.ErrorText = null;
        this.OnPropertyChanged(nameof(this.HasSongs));
        this.OnPropertyChanged(nameof(this.HasNoTags));
        this.OnPropertyChanged(nameof(this.Title));
        this.OnPropertyChanged(nameof(this.Subtitle));
    }

    [RelayCommand]
    private void AddTag()
    {
        var name = this.NewTagName.Trim();
        if (name.Length == 0)
        {
            return;
        }

        // The check is against trimmed names ignoring case, so "Rock" clashes with an existing "
        // rock".
        if (this.Tags.Any(t => string.Equals(t.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)))
        {
            this.ErrorText = $"There's already a tag called \"{name}\".";
            return;
        }

        // New tags are on for a selection, because the reason you're making one is to give it to them.
        this.Tags.Add(new TagEditorRow
        {
            Name = name,
            OriginalChecked = false,
            IsChecked = this.HasSongs,
        });

        // The box is cleared only when a row was added, so a rejected name stays for the user to
        // edit.
        this.NewTagName = string.Empty;
        this.ErrorText = null;
        this.OnPropertyChanged(nameof(this.HasNoTags));
    }

    [RelayCommand]
    private void DeleteTag(TagEditorRow? row)
    {
        if (row is null)
        {
            return;
        }

        this.Tags.Remove(row);

        // A row that was never saved has no effect to undo.
        if (!row.IsNew)
        {
            // Kept rows still hold their Id, which Apply needs to delete the stored tag.
            this._deleted.Add(row);
        }

        this.OnPropertyChanged(nameof(this.HasNoTags));
    }

    [RelayCommand]
    private async Task Save()
    {
        // Names are checked again here because rows can be edited in place after AddTag, and
        // AddTag only checks the new name.
        var names = this.Tags.Select(t => t.Name.Trim()).ToList();

        if (names.Any(n => n.Length == 0))
        {
            this.ErrorText = "Tags need a name.";
            return;
        }

        var clash = names.GroupBy(n => n, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (clash is not null)
        {
            this.ErrorText = $"Two tags are called \"{clash.Key}\".";
            return;
        }

        // Apply runs only when every name passed, and before OnSave, so the host sees the store
        // already changed.
        this.Apply();

        if (this.OnSave is not null)
        {
            await this.OnSave();
        }
    }

    /// <summary>Apply the dialog's rows to the tag store.</summary>
    internal void Apply()
    {
        // Deletions first, so a tag renamed to something that used to exist doesn't land on top of
        // it.
        foreach (var gone in this._deleted)
        {
            this._tagService.DeleteUserTag(gone.Id);
        }

        // Renames go through a temporary name first, so two tags that swap names never carry the
        // same name at the same time.
        var renamed = this.Tags.Where(t => t.IsRenamed).ToList();

        // The first pass moves every renamed tag off its name before any tag takes a new one.
        foreach (var tag in renamed)
        {
            this._tagService.RenameUserTag(tag.Id, tag.Id + "~");
        }

        foreach (var tag in renamed)
        {
            this._tagService.RenameUserTag(tag.Id, tag.Name.Trim());
        }

        // New tags, then assignments, so a new tag has an id to assign. Colours carry on from where
        // the list already is, so a fresh tag doesn't land on the same blue as the ones above it.
        var colourIndex = this._tagService.GetUserTagsWithCounts().Count;

        foreach (var tag in this.Tags)
        {
            // Only unsaved rows have a null Id. They are created here, and the returned id is used
            // for assignment below.
            var id = tag.Id ?? this._tagService.CreateUserTag(
                tag.Name.Trim(),
                NewTagColors[colourIndex++ % NewTagColors.Length]).Id;

            // An assignment is only made when the row was actually asked about. A row that started in
            // the middle state and was left there has nothing to say about any song.
            if (this._songs.Count > 0 && tag.IsChecked != tag.OriginalChecked)
            {
                if (tag.IsChecked == true)
                {
                    this._tagService.AssignTag(this._songs, id);
                }
                else if (tag.IsChecked == false)
                {
                    this._tagService.RemoveTag(this._songs, id);
                }
            }
        }
    }

    [RelayCommand]
    private void Cancel() => this.OnCancel?.Invoke();

    partial void OnErrorTextChanged(string? value) => this.OnPropertyChanged(nameof(this.HasError));
}
