/*
 * Lists the open profile's save backups through BackupStore and drives create, rename, delete and
 * a queued restore from bound commands. The selected row is central: it enables Rename, Delete and
 * Restore, resets both confirmation flags and seeds RenameText. Delete and Restore each take two
 * presses, where the first arms a confirm flag and the second acts, and arming one disarms the
 * other. The queued restore lives with the caller behind the getPending/setPending pair, so this
 * class raises HasPending and PendingLabel itself after each change it makes.
 */
using System.Collections.ObjectModel;
using Deadeye.Core;
using Deadeye.GameData;

namespace Deadeye.ViewModels;

/// <summary>
/// Named save backups for the open profile: the list plus create / rename / delete and
/// the queue-on-close restore. The actual work lives in <see cref="BackupStore"/>.
/// </summary>
public sealed class BackupsViewModel : ObservableObject
{
    private readonly HuntSession _s;
    private readonly BackupStore _store;
    private readonly Func<BackupInfo?> _getPending;
    private readonly Action<BackupInfo?> _setPending;
    private BackupRow? _selected;
    private string _status;
    private bool _statusIsError;
    private bool _confirmDelete;
    private bool _confirmRestore;
    private bool _busy;

    public ObservableCollection<BackupRow> Rows { get; } = [];

    /// <param name="getPending">The app's queued restore (or null) and its setter. The app
    /// owns the queue; this view just reads and replaces it.</param>
    public BackupsViewModel(HuntSession s, BackupStore store,
        Func<BackupInfo?> getPending, Action<BackupInfo?> setPending)
    {
        _s = s;
        _store = store;
        _getPending = getPending;
        _setPending = setPending;
        // Create is gated only on _busy, which Create sets around its own work; the other three
        // commands need a selected row.
        CreateCommand = new RelayCommand(Create, () => !_busy);
        RenameCommand = new RelayCommand(Rename, () => _selected != null);
        DeleteCommand = new RelayCommand(Delete, () => _selected != null);
        RestoreCommand = new RelayCommand(Restore, () => _selected != null);
        CancelConfirmCommand = new RelayCommand(() => { ConfirmDelete = false; ConfirmRestore = false; });
        CancelPendingCommand = new RelayCommand(() =>
        {
            // HasPending and PendingLabel read through the caller's delegate, so replacing the
            // queue raises nothing by itself and both are raised by hand.
            _setPending(null);
            OnPropertiesChanged(nameof(PendingLabel), nameof(HasPending));
            SetStatus("Restore cancelled.", false);
        });
        // Rows is already filled from disk when construction returns.
        Reload();
    }

    public RelayCommand CreateCommand { get; }
    public RelayCommand RenameCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand RestoreCommand { get; }
    public RelayCommand CancelConfirmCommand { get; }
    public RelayCommand CancelPendingCommand { get; }

    /// <summary>
    /// A null from the binding is stored as "", so Create and Rename never see null text.
    /// </summary>
    public string NewName { get => _newName; set => Set(ref _newName, value ?? ""); }
    public string RenameText { get => _renameText; set => Set(ref _renameText, value ?? ""); }

    public string Status { get => _status; private set => Set(ref _status, value); }
    public bool StatusIsError { get => _statusIsError; private set => Set(ref _statusIsError, value); }

    public bool ConfirmDelete { get => _confirmDelete; private set => Set(ref _confirmDelete, value); }
    public bool ConfirmRestore { get => _confirmRestore; private set => Set(ref _confirmRestore, value); }

    public bool IsEmpty => Rows.Count == 0;
    public bool HasSelection => _selected != null;

    /// <summary>The folder the backups live in, for the "Show folder" affordance.</summary>
    public string FolderLabel => Path.Combine(_store.Root, _s.Snapshot.Folder.ProfileId);

    public bool HasPending => _getPending() != null;
    public string PendingLabel
    {
        get
        {
            var p = _getPending();
            return p == null ? "" : $"“{p.Name}” will be restored as soon as you close the game.";
        }
    }

    private string _newName = "";
    private string _renameText = "";

    public BackupRow? SelectedRow
    {
        get => _selected;
        set
        {
            // Set returns false for the same row, so reselecting it keeps an armed confirmation
            // and any rename text already typed.
            if (!Set(ref _selected, value)) return;
            RenameText = value?.Name ?? "";
            ConfirmDelete = false;
            ConfirmRestore = false;
            OnPropertyChanged(nameof(HasSelection));
            RenameCommand.Refresh();
            DeleteCommand.Refresh();
            RestoreCommand.Refresh();
        }
    }

    /// <summary>Re-list the backups on disk.</summary>
    public void Reload()
    {
        Rows.Clear();
        foreach (var b in _store.List(_s.Snapshot.Folder.ProfileId))
            Rows.Add(new BackupRow(b));
        // Both pending properties are raised here too, because they re-read the caller's queue on
        // each get.
        OnPropertiesChanged(nameof(IsEmpty), nameof(FolderLabel), nameof(HasPending), nameof(PendingLabel));
    }

    public void Create()
    {
        try
        {
            _busy = true;
            CreateCommand.Refresh();
            var info = _store.Create(_s.Snapshot.Folder, _newName, _s.Snapshot.ReserveName, false);
            var row = new BackupRow(info);
            // The new backup goes to the top of the list, so no Reload is needed.
            Rows.Insert(0, row);
            NewName = "";
            // Selecting the new row also fills RenameText and re-enables the row commands.
            SelectedRow = row;
            OnPropertyChanged(nameof(IsEmpty));
            SetStatus($"Backed up {info.FileCount} save files as “{info.Name}”.", false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            SetStatus("Backup failed: " + ex.Message, true);
            Log.Error("Backup failed", ex);
        }
        finally
        {
            // Runs on success and on failure, so Create is enabled again either way.
            _busy = false;
            CreateCommand.Refresh();
        }
    }

    public void Rename()
    {
        if (_selected == null) return;
        // A blank or whitespace-only name is rejected before the store is called.
        if (string.IsNullOrWhiteSpace(_renameText))
        {
            SetStatus("Type a name before renaming.", true);
            return;
        }
        // The old name is kept because the message reads the row's name again after Refresh.
        var old = _selected.Name;
        try { _store.Rename(_selected.Model, _renameText); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus("Rename failed: " + ex.Message, true);
            // On failure the row is not refreshed and keeps its old name.
            return;
        }
        _selected.Refresh();
        SetStatus($"Renamed “{old}” to “{_selected.Name}”.", false);
    }

    public void Delete()
    {
        if (_selected == null) return;
        if (!ConfirmDelete)
        {
            // Two-step: the first click arms, the second deletes.
            ConfirmRestore = false;
            ConfirmDelete = true;
            SetStatus($"Delete “{_selected.Name}”? This can't be undone. Press Delete again to confirm.", true);
            return;
        }
        // The row is held in a local because SelectedRow = null below clears _selected, and the
        // final message still needs the name.
        var row = _selected;
        try { _store.Delete(row.Model); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus("Delete failed: " + ex.Message, true);
            // ConfirmDelete stays armed after a failure, so the next press retries without asking
            // again.
            return;
        }
        // Don't let a queued restore outlive the backup it points at.
        if (_getPending()?.Id == row.Model.Id) _setPending(null);
        Rows.Remove(row);
        // Clearing the selection also disarms both confirmations and disables the row commands.
        SelectedRow = null;
        OnPropertiesChanged(nameof(IsEmpty), nameof(HasPending), nameof(PendingLabel));
        SetStatus($"Deleted “{row.Name}”.", false);
    }

    public void Restore()
    {
        if (_selected == null) return;
        if (!ConfirmRestore)
        {
            ConfirmDelete = false;
            ConfirmRestore = true;
            SetStatus($"Restoring “{_selected.Name}” replaces your current save files once you close the game. Deadeye backs them up first. Press Restore again to queue it.", true);
            return;
        }
        // The second press disarms and queues; any restore queued earlier is replaced, because
        // setPending overwrites it.
        ConfirmRestore = false;
        _setPending(_selected.Model);
        OnPropertiesChanged(nameof(HasPending), nameof(PendingLabel));
        SetStatus($"Queued. Close the game and Deadeye restores “{_selected.Name}” automatically.", false);
    }

    private void SetStatus(string text, bool error)
    {
        // The error flag is set before the text, so a view reacting to Status already sees the
        // right flag.
        StatusIsError = error;
        Status = text;
    }
}
