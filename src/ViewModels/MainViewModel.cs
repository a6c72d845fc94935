using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.Views;

namespace IxdeLor.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Advances whenever the open document is replaced (New / Open / recovery) or marked changed.
    /// Subscribers that cache work derived from the document watch it so a ctrl+z that reverts by
    /// content still invalidates.
    /// </summary>
    public long DocumentRevision { get; private set; }

    /// <summary>
    /// Fires after a whole-workbench change — Undo/Redo restoring an earlier snapshot, or a spec
    /// transfer — so the sheet panels rebuild. The per-sheet editors are edited in place elsewhere
    /// and broadcast their own changes; this is for snapshots, which reinstall the entire project.
    /// </summary>
    public event Action? WorkbenchDataChanged;

    /// <summary>
    /// Whatever the user has changed in any editor. Does not reinstall any of it, so this carries
    /// no Undo/Redo — those go through the per-sheet managers below. Every path that edits a
    /// project but doesn't overwrite it wholesale must come through here so the project is marked modified.
    /// </summary>
    public void MarkDocumentChanged()
    {
        DocumentRevision++;
        IsModified = true;
        // CanUndo and CanRedo are computed from the editors' stacks, which raise nothing here, so
        // they are announced by hand after every change.
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
    }

    #region Services

    private readonly ProjectFileService _fileService;
    private readonly PdfExportService _pdfService;
    private readonly RecentFilesService _recentFilesService;
    private readonly UndoRedoService _undoRedoService;
    private readonly PinnedProjectsService _pinnedProjectsService = new();
    private readonly FolderRootsService _folderRootsService = new();

    #endregion

    #region Properties

    [ObservableProperty]
    private Project _currentProject = new();

    [ObservableProperty]
    private FormboardSheet? _activeSheet;

    /// <summary>
    /// One in-flight open at a time. Flipping this is what swaps the work-area placeholder for the
    /// spinner, so the window shows that it is busy rather than looking hung while a large project
    /// is read and drawn.
    /// </summary>
    [ObservableProperty]
    private bool _isOpeningProject;

    /// <summary>Which project is opening, shown on the overlay so one job is easy to tell from another.</summary>
    [ObservableProperty]
    private string _openingProjectName = "";

    /// <summary>What the open is doing right now, so a slow read of a large fleet has something true to say.</summary>
    [ObservableProperty]
    private string _openingProjectStep = "";

    [ObservableProperty]
    private SchematicViewModel? _schematicViewModel;

    [ObservableProperty]
    private FormboardViewModel? _formboardViewModel;

    [ObservableProperty]
    private string _statusMessage = "Ready";

    [ObservableProperty]
    private double _zoomLevel = 1.0;

    [ObservableProperty]
    private Point2D _panOffset = Point2D.Zero;

    [ObservableProperty]
    private bool _isModified;

    [ObservableProperty]
    private string _currentTool = "Select";

    [ObservableProperty]
    private string _windowTitle = "IxdeLor";

    /// <summary>Set while a long job (an AR packet) runs for the window.</summary>
    [ObservableProperty]
    private bool _isBusy;

    public string ProjectName => CurrentProject.Name;
    public string CurrentFilePath => CurrentProject.FilePath;

    /// <summary>The project is on disk with nothing changed since.</summary>
    public bool IsSaved => !IsModified && !string.IsNullOrEmpty(CurrentProject.FilePath);

    // The element last clicked in the Elements panel. Every set is announced, even of the same id,
    // so clicking a row again brings its element back into view.
    private Guid? _elementsSelectedNodeId, _elementsSelectedWireId, _elementsSelectedSpliceId, _elementsSelectedBranchId,
        _elementsSelectedBranchLabelId, _elementsSelectedNodeLabelId, _elementsSelectedNoteId;
    private string? _elementsSelectedCoveringSegmentKey;
    public Guid? ElementsSelectedNodeId { get => _elementsSelectedNodeId; set { _elementsSelectedNodeId = value; OnPropertyChanged(); } }
    public Guid? ElementsSelectedWireId { get => _elementsSelectedWireId; set { _elementsSelectedWireId = value; OnPropertyChanged(); } }
    public Guid? ElementsSelectedSpliceId { get => _elementsSelectedSpliceId; set { _elementsSelectedSpliceId = value; OnPropertyChanged(); } }
    public Guid? ElementsSelectedBranchId { get => _elementsSelectedBranchId; set { _elementsSelectedBranchId = value; OnPropertyChanged(); } }
    public Guid? ElementsSelectedBranchLabelId { get => _elementsSelectedBranchLabelId; set { _elementsSelectedBranchLabelId = value; OnPropertyChanged(); } }
    public Guid? ElementsSelectedNodeLabelId { get => _elementsSelectedNodeLabelId; set { _elementsSelectedNodeLabelId = value; OnPropertyChanged(); } }
    public Guid? ElementsSelectedNoteId { get => _elementsSelectedNoteId; set { _elementsSelectedNoteId = value; OnPropertyChanged(); } }
    public string? ElementsSelectedCoveringSegmentKey { get => _elementsSelectedCoveringSegmentKey; set { _elementsSelectedCoveringSegmentKey = value; OnPropertyChanged(); } }

    /// <summary>
    /// Holds the presence registration for the project open in this window.
    /// </summary>
    private readonly Services.Licensing.PresenceSlot<Services.Licensing.ProjectPresence> _presenceSlot = new();

    /// <summary>The presence registration for the project currently open, if any.</summary>
    private Services.Licensing.ProjectPresence? _presence => _presenceSlot.Current;

    /// <summary>
    /// Stand down the presence registration this window holds — when it stops being this window's
    /// project (closed, replaced, or a failed open). The registration is document-specific, so it
    /// must not outlive the document and keep announcing a project nobody has open.
    /// </summary>
    private void ReleasePresence() => _presenceSlot.Release();

    /// <summary>
    /// Adopt a lease on this copy, releasing whatever it held before. The prior lease and its
    /// 'seen elsewhere' notice are deliberately not carried over — the newcomer belongs to the
    /// project now in front of this copy, and reporting one project's occupants against another
    /// is the mistake to avoid.
    /// </summary>
    private void AdoptPresence(Services.Licensing.ProjectPresence presence)
    {
        _presenceSlot.Adopt(presence);
        presence.NewcomersSeen += others =>
        {
            // The handler stays attached to this lease, so it reports only while the lease is
            // still the current one. A lease since replaced says nothing.
            if (ReferenceEquals(_presence, presence))
                StatusMessage = $"This project was just opened on {string.Join(", ", others.Select(o => o.Describe(DateTime.Now)))}";
        };
    }

    /// <summary>
    /// Register this copy once Save has put the project on disk. Deliberately deferred: saving
    /// never requires the presence server, so a new project may save with no presence held.
    /// The if-no-lease guard covers a Save As that repeats.
    /// </summary>
    private async System.Threading.Tasks.Task RegisterPresenceAfterSaveAsync(Project project)
    {
        // Taken before the registration round-trip, so a lease adopted or released in the
        // meantime wins over this one (see PresenceSlot).
        var ticket = _presenceSlot.Begin();
        var presence = await Services.Licensing.ProjectPresence.RegisterAsync(
            project.Id,
            Path.GetFileName(project.FilePath));
        // The ticket was taken before the round-trip. If a lease was adopted or released in the
        // meantime, this registration has lost and is disposed rather than replacing the newer
        // one.
        if (_presenceSlot.IsCurrent(ticket))
            AdoptPresence(presence);
        else
            presence.Dispose();
    }

    /// <summary>Tabs currently open as editors, keyed by sheet id.</summary>
    private readonly Dictionary<Guid, SchematicViewModel> _schematicEditors = new();
    private readonly Dictionary<Guid, FormboardViewModel> _formboardEditors = new();

    #endregion

    #region Collections

    public ObservableCollection<FormboardSheet> Sheets { get; } = new();
    public ObservableCollection<string> RecentFiles { get; } = new();
    public ObservableCollection<string> PinnedProjects { get; } = new();
    public ObservableCollection<string> FolderRoots { get; } = new();

    #endregion

    #region Constructor

    public MainViewModel()
    {
        _fileService = new ProjectFileService();
        _pdfService = new PdfExportService();
        
        // Initialize SheetTableFields to read from the active project for formula evaluation
        SheetTableFields.ProjectSource = () => CurrentProject;
        _recentFilesService = new RecentFilesService();
        _undoRedoService = new UndoRedoService();

        // Tell the image library which project is open so it can scope its cache to that project.
        ProjectImageLibraryService.ActiveProject = CurrentProject;
        
        // Subscribe to undo/redo state changes
        _undoRedoService.StateChanged += (s, e) =>
        {
            OnPropertyChanged(nameof(CanUndo));
            OnPropertyChanged(nameof(CanRedo));
            OnPropertyChanged(nameof(UndoDescription));
            OnPropertyChanged(nameof(RedoDescription));
        };
        
        LoadRecentFiles();
        LoadPinnedProjects();
        LoadFolderRoots();
        // Nothing is modified yet at this point, so the save prompt returns without a dialog.
        NewProject();
    }

    #endregion

    #region Undo/Redo Properties

    /// <summary>
    /// A schematic sheet uses its editor's stack. Any other case, including no active sheet, uses
    /// the board editor, and gives false when there is none.
    /// </summary>
    public bool CanUndo => 
        ActiveSheet?.SheetType == SheetType.Schematic 
            ? SchematicViewModel?.CanUndo ?? false 
            : FormboardViewModel?.UndoManager.CanUndo ?? false;
            
    public bool CanRedo => 
        ActiveSheet?.SheetType == SheetType.Schematic 
            ? SchematicViewModel?.CanRedo ?? false 
            : FormboardViewModel?.UndoManager.CanRedo ?? false;
    
    public string UndoDescription => _undoRedoService.UndoDescription;
    public string RedoDescription => _undoRedoService.RedoDescription;

    #endregion

    private void LoadRecentFiles()
    {
        RecentFiles.Clear();
        foreach (var file in _recentFilesService.GetRecentFiles())
        {
            RecentFiles.Add(file);
        }
    }

    /// <summary>Remove a project from the Recent Files list (and the dashboard's pins/stats for it).</summary>
    public void RemoveRecentProject(string filePath)
    {
        _recentFilesService.RemoveRecentFile(filePath);
        LoadRecentFiles();
        ProjectCardStore.Shared.Remove(filePath);      // its dashboard stats
        if (IsPinned(filePath)) UnpinProject(filePath); // and its pinned icon
    }

    public void ClearRecentProjects()
    {
        _recentFilesService.ClearRecentFiles();
        LoadRecentFiles();
    }

    // -- Pinned projects & folder scan roots (used by the dashboard) --------

    public void LoadPinnedProjects()
    {
        PinnedProjects.Clear();
        foreach (var f in _pinnedProjectsService.GetPinned()) PinnedProjects.Add(f);
    }

    public void PinProject(string filePath) { _pinnedProjectsService.Pin(filePath); LoadPinnedProjects(); }

    public void UnpinProject(string filePath) { _pinnedProjectsService.Unpin(filePath); LoadPinnedProjects(); }

    public bool IsPinned(string filePath) => _pinnedProjectsService.IsPinned(filePath);

    public void LoadFolderRoots()
    {
        FolderRoots.Clear();
        foreach (var f in _folderRootsService.GetRoots()) FolderRoots.Add(f);
    }

    public void AddFolderRoot(string path) { _folderRootsService.AddRoot(path); LoadFolderRoots(); }

    public void RemoveFolderRoot(string path) { _folderRootsService.RemoveRoot(path); LoadFolderRoots(); }

    private void UpdateWindowTitle()
    {
        var modified = IsModified ? " *" : "";
        // Show the file name without its extension
        var fileName = string.IsNullOrEmpty(CurrentProject.FilePath)
            ? "Untitled"
            : Path.GetFileNameWithoutExtension(CurrentProject.FilePath);
        WindowTitle = $"{fileName}{modified} - IxdeLor";
    }

    #region Commands

    [RelayCommand]
    private void NewProject()
    {
        if (!PromptSaveIfModified()) return;

        // Replacing the project releases the presence lease and clears every cached editor.
        CurrentProject = new Project { Name = "Untitled Project" };
        Sheets.Clear();
        ActiveSheet = null;
        IsModified = false;
        StatusMessage = "Ready";
        UpdateWindowTitle();
    }

    [RelayCommand]
    private void CloseProject()
    {
        if (!PromptSaveIfModified()) return;

        CurrentProject = new Project();
        Sheets.Clear();
        ActiveSheet = null;
        IsModified = false;
        StatusMessage = "Project closed";
        UpdateWindowTitle();
        ProjectClosed?.Invoke();
    }

    /// <summary>Fired when the open project is cleared (closed) so the window can leave the workbench for the start screen.</summary>
    public event Action? ProjectClosed;

    /// <summary>
    /// The trial's position on unsaved changes: changes keep happening while exports and saves
    /// are refused, so reaching Close or Exit with a project still "modified" usually means work
    /// that will never reach disk. Warn plainly, defaulting to No — a silent discard is the one
    /// outcome the standard Save prompt's yes default makes too easy.
    /// </summary>
    private static bool ConfirmDiscardOnTrial(string leaving)
    {
        var choice = ThemedMessageBox.Show(
            "This project has changes that cannot be saved during the free trial.\n\n" +
            $"{leaving} now and lose them?\n\n" +
            "To keep your work, choose No and subscribe: the project stays open while you do.",
            "Free Trial", MessageBoxButton.YesNo, System.Windows.Application.Current.MainWindow);
        return choice == MessageBoxResult.Yes;
    }

    private bool PromptSaveIfModified()
    {
        if (!IsModified) return true;
        if (Services.Licensing.TrialLimits.Active)
            return ConfirmDiscardOnTrial("Close this project");

        var result = ThemedMessageBox.Show("Do you want to save changes to the current project?", "Unsaved Changes",
            MessageBoxButton.YesNoCancel, System.Windows.Application.Current.MainWindow);

        if (result == MessageBoxResult.Cancel) return false;
        if (result == MessageBoxResult.Yes) return SaveAndWait();

        return true;
    }

    /// <summary>
    /// Run Save to completion while the window keeps pumping messages. True once the project has
    /// nothing left unsaved.
    /// </summary>
    private bool SaveAndWait()
    {
        var task = Save();
        if (!task.IsCompleted)
        {
            var frame = new System.Windows.Threading.DispatcherFrame();
            task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }
        return !IsModified;
    }

    [RelayCommand]
    private void NewSheet(string? typeString)
    {
        // Any value other than "Schematic", null included, creates a formboard sheet.
        var type = typeString == "Schematic" ? SheetType.Schematic : SheetType.Formboard;
        var sheet = CurrentProject.CreateSheet(type);
        Sheets.Add(sheet);
        ActiveSheet = sheet;
        IsModified = true;
        StatusMessage = $"Created new {type} sheet";
    }

    [RelayCommand]
    private void SelectSheet(FormboardSheet? sheet)
    {
        if (sheet is null) return;
        CurrentProject.ActiveSheetId = sheet.Id;
        ActiveSheet = sheet;
        StatusMessage = $"Switched to {sheet.Name}";
    }

    [RelayCommand]
    private void DeleteSheet(FormboardSheet? sheet)
    {
        if (sheet is null) return;

        var result = ThemedMessageBox.Show($"Are you sure you want to delete '{sheet.Name}'?", "Delete Sheet",
            MessageBoxButton.YesNo, System.Windows.Application.Current.MainWindow);

        if (result != MessageBoxResult.Yes) return;

        CurrentProject.RemoveSheet(sheet.Id);
        Sheets.Remove(sheet);
        // After a deletion the project chooses which sheet is active. An empty list leaves none.
        ActiveSheet = Sheets.Count > 0 ? CurrentProject.ActiveSheet : null;
        IsModified = true;
        StatusMessage = $"Deleted {sheet.Name}";
    }

    #region Tab View

    [RelayCommand]
    private void ZoomIn()
    {
        // Each step multiplies by 1.2: 1.0, 1.2, 1.44, and never above 10. Zooming out divides the
        // same way and stops at 0.1.
        ZoomLevel = Math.Min(ZoomLevel * 1.2, 10.0);
    }

    [RelayCommand]
    private void ZoomOut()
    {
        ZoomLevel = Math.Max(ZoomLevel / 1.2, 0.1);
    }

    [RelayCommand]
    private void ZoomToFit()
    {
        ZoomLevel = 1.0;
        PanOffset = Point2D.Zero;
    }

    #endregion

    #region Tools

    [RelayCommand]
    private void SetTool(string? toolName)
    {
        // Re-selecting the active mode counts as a use: when that mode *is* the default (Select),
        // the tool never changes and the status bar never hears about it. Announce the tool again
        // rather than claiming a change that did not happen.
        if (CurrentTool == toolName)
        {
            // Re-raising the name lets listeners react even though the value did not change.
            OnPropertyChanged(nameof(CurrentTool));
        }
        else
        {
            CurrentTool = toolName!;
        }
        StatusMessage = $"Selected {toolName} tool";
    }

    /// <summary>Undo on the active sheet, honouring a drawing's release lock.</summary>
    [RelayCommand]
    private void Undo()
    {
        if (Services.DrawingRelease.IsLocked(ActiveSheet)) return;   // released — unlock to edit, visibly
        UndoActiveSheet();
    }

    [RelayCommand]
    private void Redo()
    {
        if (Services.DrawingRelease.IsLocked(ActiveSheet)) return;
        RedoActiveSheet();
    }

    #endregion

    /// <summary>
    /// Execute an undoable command through the undo/redo service and mark the project modified.
    /// </summary>
    public void ExecuteCommand(Services.IUndoableCommand command)
    {
        _undoRedoService.Execute(command);
        IsModified = true;
    }

    /// <summary>
    /// The corner toast every save result is announced through. One instance, reused for the life
    /// of the window, so a save in quick succession moves the existing toast rather than stacking
    /// a new one. Lazily created: the owner window is not valid for placement until it is shown.
    /// </summary>
    private SaveStatusToast? _saveToast;
    private SaveStatusToast EnsureSaveToast()
    {
        // A toast that has been closed is no longer loaded, so a new one is made for the current
        // main window.
        if (_saveToast is null || !_saveToast.IsLoaded)
            _saveToast = new SaveStatusToast(System.Windows.Application.Current.MainWindow);
        return _saveToast;
    }

    [RelayCommand]
    private async Task Save()
    {
        // The trial check comes before the Save As redirect, so a refused save never opens a file
        // dialog.
        if (Services.Licensing.TrialLimits.Refuse("Saving")) return;
        if (string.IsNullOrEmpty(CurrentProject.FilePath))
        {
            await SaveAs();
            return;
        }

        // The toast goes up *before* the work, not after, so a quick save is still announced and
        // a failed one is reported in the toast rather than only in the status bar.
        var toast   = EnsureSaveToast();
        var fileName = Path.GetFileName(CurrentProject.FilePath);
        toast.ShowSaving(fileName);
        StatusMessage = "Saving…";

        try
        {
            // The backup is made before the write, so it sees the file as it stood before this
            // save.
            _fileService.CreateBackup(CurrentProject.FilePath);
            var savedProject = CurrentProject;
            long savedRevision = DocumentRevision;
            await _fileService.SaveProjectAsync(CurrentProject, CurrentProject.FilePath);
            // The flag is cleared only if the same project is still open and nothing changed
            // during the write. An edit made while the file was being written keeps the project
            // marked modified.
            if (ReferenceEquals(CurrentProject, savedProject) && DocumentRevision == savedRevision) IsModified = false;
            // The board editor's own flag is cleared only when the whole project is clean.
            if (!IsModified && FormboardViewModel is not null) FormboardViewModel.HasUnsavedChanges = false;
            StatusMessage = $"Saved to {fileName}";
            // The path is reported only while the saved project is still the one open, so a
            // project opened during the save is never recorded under this path.
            if (ReferenceEquals(CurrentProject, savedProject))
                ProjectFileRecorded?.Invoke(CurrentProject.FilePath);
            toast.ShowSaved(fileName);
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed";
            toast.ShowError(fileName, ex.Message);
        }
    }

    [RelayCommand]
    private async Task SaveAs()
    {
        if (Services.Licensing.TrialLimits.Refuse("Saving")) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = ProjectFileService.ProjectFileFilter,
            DefaultExt = ".vhproj",
            FileName = CurrentProject.Name,
            // Decide overwriting ourselves — below, behind the themed prompt like every other file
            // dialog in the app.
            OverwritePrompt = false
        };

        if (dialog.ShowDialog() != true) return;
        if (System.IO.File.Exists(dialog.FileName) && ThemedMessageBox.Show(
                $"'{dialog.FileName}' already exists.\nDo you want to replace it?",
                "Save As",
                MessageBoxButton.YesNo,
                System.Windows.Application.Current.MainWindow) != MessageBoxResult.Yes) return;

        var toast    = EnsureSaveToast();
        var fileName = Path.GetFileName(dialog.FileName);
        toast.ShowSaving(fileName);
        StatusMessage = "Saving…";

        var savedProject = CurrentProject;
        var previousId = savedProject.Id;
        // A different path is a different document; anything else is a save of this one even
        // when the spelling differs (relative part, changed case, forward slashes).
        bool separateCopy =
            !string.IsNullOrEmpty(savedProject.FilePath)
            && !string.Equals(System.IO.Path.GetFullPath(savedProject.FilePath),
                              System.IO.Path.GetFullPath(dialog.FileName),
                              StringComparison.OrdinalIgnoreCase);
        // The existing registration is kept when the identity is unchanged: a Save As that merely
        // renames keeps its identity, and registering again there would mint a second record for
        // the same project. A copy always needs its own (the identity changes).
        bool needsPresence = separateCopy || _presence is null;
        // The new identity is set before the write so the file on disk carries it.
        if (separateCopy)
            savedProject.Id = Guid.NewGuid();
        try
        {
            long savedRevision = DocumentRevision;
            try
            {
                await _fileService.SaveProjectAsync(CurrentProject, dialog.FileName);
            }
            catch
            {
                // A failed write puts the original identity back, so the project still open
                // matches the file it came from.
                if (separateCopy) savedProject.Id = previousId;
                throw;
            }

            // Once the write (to the new path) has succeeded, register this copy. Fire-and-forget.
            if (needsPresence && ReferenceEquals(CurrentProject, savedProject))
                _ = RegisterPresenceAfterSaveAsync(savedProject);

            _recentFilesService.AddRecentFile(dialog.FileName);
            LoadRecentFiles();
            if (ReferenceEquals(CurrentProject, savedProject) && DocumentRevision == savedRevision) IsModified = false;
            if (!IsModified && FormboardViewModel is not null) FormboardViewModel.HasUnsavedChanges = false;
            StatusMessage = $"Saved as {fileName}";
            if (ReferenceEquals(CurrentProject, savedProject))
                ProjectFileRecorded?.Invoke(dialog.FileName);
            UpdateWindowTitle();
            toast.ShowSaved(fileName);
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed";
            toast.ShowError(fileName, ex.Message);
        }
    }

    [RelayCommand]
    private void Open()
    {
        if (!PromptSaveIfModified()) return;

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = ProjectFileService.ProjectFileFilter,
            DefaultExt = ".vhproj"
        };

        if (dialog.ShowDialog() == true)
        {
            OpenFile(dialog.FileName);
        }
    }

    [RelayCommand]
    private void OpenRecentFile(string? filePath)
    {
        // A missing file is caught before the save prompt, so a dead entry never asks to save
        // first. It is also removed from the list.
        if (filePath is null || !File.Exists(filePath))
        {
            ThemedMessageBox.Show($"File not found: {filePath}", "File Not Found",
                MessageBoxButton.OK, System.Windows.Application.Current.MainWindow);
            if (filePath is not null) _recentFilesService.RemoveRecentFile(filePath);
            LoadRecentFiles();
            return;
        }

        if (!PromptSaveIfModified()) return;

        OpenFile(filePath);
    }

    /// <summary>Fired when a project is opened from the file menu, so the window can exit the start screen.</summary>
    public event Action? ProjectOpened;

    /// <summary>
    /// Fired once a project's on-disk path is known — after an open or a save — so the embedding
    /// app can record the project whichever way it was reached.
    /// </summary>
    public event Action<string>? ProjectFileRecorded;

    private async void OpenFile(string filePath)
    {
        // One open at a time: a second arrival while one is in flight is ignored.
        if (IsOpeningProject) return;

        // Timed end to end: a slow open then announces itself in the log with where the
        // seconds went — the read, the open-elsewhere check, or the drawing.
        var sw = Stopwatch.StartNew();
        // readMs is measured from the start. presenceMs also includes any time the newer-format
        // warning stays open. drawMs starts only after the open-elsewhere prompt and the yield.
        // The total also counts time spent on dialogs.
        long readMs = 0, presenceMs = 0, drawMs = 0;
        try
        {
            // The spinner comes up before reading, which on a large project is where the seconds
            // go, with a line of text that names the wait as well.
            OpeningProjectName = Path.GetFileName(filePath);
            OpeningProjectStep = "Reading the project file…";
            IsOpeningProject   = true;
            StatusMessage      = $"Opening {Path.GetFileName(filePath)}...";
            var project        = await _fileService.LoadProjectAsync(filePath);
            readMs             = sw.ElapsedMilliseconds;
            if (project is not null)
            {
                if (project.FormatVersion > 1)
                {
                    ThemedMessageBox.Show(
                        "This project was saved by a newer version of IxdeLor " +
                        $"(file format {project.FormatVersion}; this version reads format " +
                        $"{1}).\n\n" +
                        "It will open, but saving from this version may discard data the newer " +
                        "version added. Consider updating IxdeLor, or save under a new " +
                        "name.",
                        "Newer Project Format", MessageBoxButton.OK,
                        System.Windows.Application.Current.MainWindow);
                }
                // Loaded but not yet shown: the project is only put on screen once the
                // open-elsewhere prompt is settled.
                OpeningProjectStep = "Checking whether it is open on another computer…";
                var presence = await Services.Licensing.ProjectPresence.RegisterAsync(
                    project.Id, Path.GetFileName(filePath));
                presenceMs         = sw.ElapsedMilliseconds - readMs;
                bool openAsCopy    = false;
                if (presence.Others.Count > 0)
                {
                    var choice = ThemedMessageBox.Show(
                        Services.Licensing.OpenElsewhere.OpenPrompt(Path.GetFileName(filePath), presence.Others, DateTime.Now),
                        "Project Open Elsewhere", MessageBoxButton.YesNoCancel,
                        System.Windows.Application.Current.MainWindow);
                    // Both No and Cancel drop the lease. A copy gets a new identity, so a lease on
                    // the original identity has no place in this window.
                    if (choice != MessageBoxResult.Yes)
                    {
                        presence.Dispose();
                        presence = null;
                    }
                    if (choice == MessageBoxResult.No)
                    {
                        // A fresh identity, so saving the copy can never disturb the other
                        // machine's document.
                        openAsCopy        = true;
                        project.Id        = Guid.NewGuid();
                        // With an empty path, Save goes through Save As, so the copy cannot
                        // overwrite the original file.
                        project.FilePath  = "";                 // no disk location yet: Save As, deliberately
                        project.Name      += " (copy)";
                    }
                    else if (choice != MessageBoxResult.Yes)
                    {
                        StatusMessage = "Open cancelled";
                        return;
                    }
                }

                // Yield once so the spinner actually paints before the synchronous draw below
                // freezes the UI thread for the length of a large project's sheets.
                OpeningProjectStep = "Drawing the sheets…";
                // Without a running application there is no dispatcher to yield to, so the draw
                // simply follows.
                if (System.Windows.Application.Current is not null)
                    await System.Windows.Threading.Dispatcher.Yield(
                        System.Windows.Threading.DispatcherPriority.Background);

                // The project takes over the window only after the checks and the yield: a project
                // that is refused never replaces anything.
                long drawStart = sw.ElapsedMilliseconds;
                // Assigning CurrentProject runs OnCurrentProjectChanged, which releases whatever
                // presence is held. The new lease is therefore adopted only after this assignment;
                // adopting it first would release it at once.
                CurrentProject = project;
                if (presence is not null) AdoptPresence(presence);
                Sheets.Clear();
                foreach (var sheet in CurrentProject.Sheets)
                    Sheets.Add(sheet);
                // Setting the active sheet builds its editor. This has to come after
                // CurrentProject, whose change clears the editor caches, and after Sheets is
                // filled.
                ActiveSheet = CurrentProject.ActiveSheet;
                // This is cleared first so a plain open starts clean. A copy is then marked
                // changed, so closing it prompts before it is lost.
                IsModified = false;
                if (openAsCopy) MarkDocumentChanged();
                _recentFilesService.AddRecentFile(filePath);
                LoadRecentFiles();
                StatusMessage = openAsCopy
                    ? $"Opened a copy of {Path.GetFileName(filePath)}. Use Save As to keep it."
                    : $"Opened {Path.GetFileName(filePath)}";
                UpdateWindowTitle();
                ProjectOpened?.Invoke();

                // Never for a copy — that identity belongs to the other machine's document.
                if (!openAsCopy) ProjectFileRecorded?.Invoke(filePath);
                drawMs = sw.ElapsedMilliseconds - drawStart;
            }
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show($"Error opening project: {ex.Message}", "Open Error",
                MessageBoxButton.OK, System.Windows.Application.Current.MainWindow);
            StatusMessage = "Open failed";
        }
        finally
        {
            var name = Path.GetFileName(filePath);
            // Reset once the dispatcher is idle, not synchronously, so the spinner stays up until
            // the drawn content has had a chance to paint; the log then reports the full time.
            Action finish = () =>
            {
                IsOpeningProject = false;
                LogService.Info("Open", $"{name}: read {readMs} ms, open-elsewhere check {presenceMs} ms, " +
                    $"load into window {drawMs} ms, total until drawn {sw.ElapsedMilliseconds} ms");
            };
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null)
                dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, finish);
            else
                finish();
        }
    }

    #region Export

    [RelayCommand]
    private void ExportPdf()
    {
        if (Services.Licensing.TrialLimits.Refuse("Exporting")) return;
        try
        {
            var dialog = new PdfExportDialog(
                FormboardViewModel?.Data,
                ActiveSheet)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };

            if (dialog.ShowDialog() != true || dialog.ExportOptions is null) return;

            // A true result means the sheet's watermark setting changed, which is a project edit.
            if (Services.DrawingRelease.SetPrintWatermark(ActiveSheet, dialog.IncludeStatusWatermark))
                IsModified = true;

            var options = dialog.ExportOptions;

            // The colour code stamped on the drawings and listed in their legend follows the
            // project setting at the moment of export, so the two can never disagree.
            options.ColorCodeStandard = CurrentProject.Settings.ColorCodeStandard;

            // On a schematic sheet the tables come from the board editor left from the last board
            // opened in this project. On a board sheet its own data comes first.
            var formboardData = ActiveSheet?.SchematicData != null
                ? FormboardViewModel?.Data
                : ActiveSheet?.FormboardData ?? FormboardViewModel?.Data;

            // Project information goes first, ahead of the connection list and bill of materials.
            if (options.IncludeProjectInfo)
            {
                var customer = CurrentProject.Customer;
                // The information table appears only when customer details were entered.
                if (customer is { IsEmpty: false })
                    options.AppendedTables.Add(new AppendedTableSet(
                        $"{CurrentProject.Name} — Project Information",
                        Services.HarnessTables.ProjectInfo(CurrentProject)));
            }

            // The connection list and the bill of materials are appended only when the board has
            // content.
            if (Services.HarnessTables.HasContent(formboardData))
            {
                if (options.IncludeConnectionList)
                    options.AppendedTables.Add(new AppendedTableSet(
                        $"{CurrentProject.Name} — Connection List",
                        Services.HarnessTables.ConnectionList(formboardData!)));
                if (options.IncludeBOM)
                    options.AppendedTables.Add(new AppendedTableSet(
                        $"{CurrentProject.Name} — Bill of Materials",
                        Services.HarnessTables.Bom(formboardData!)));
            }
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf|All Files (*.*)|*.*",
                DefaultExt = ".pdf",
                FileName = $"{CurrentProject.Name}_export",
                OverwritePrompt = false
            };

            if (saveDialog.ShowDialog() != true) return;
            if (System.IO.File.Exists(saveDialog.FileName) && ThemedMessageBox.Show(
                    $"'{saveDialog.FileName}' already exists.\nDo you want to replace it?",
                    "Save As",
                    MessageBoxButton.YesNo,
                    System.Windows.Application.Current.MainWindow) != MessageBoxResult.Yes) return;

            StatusMessage = $"Exporting to PDF...";

            if (ActiveSheet?.SchematicData != null)
            {
                // Exported at the sheet's own width and height.
                _pdfService.ExportSchematic(
                    ActiveSheet.SchematicData,
                    saveDialog.FileName,
                    options,
                    ActiveSheet.Width,
                    ActiveSheet.Height,
                    ActiveSheet);
            }
            else if (ActiveSheet != null)
            {
                _pdfService.ExportFormboard(ActiveSheet, saveDialog.FileName, options);
            }

            StatusMessage = $"Exported to {Path.GetFileName(saveDialog.FileName)}";

            // Ask to open — the user can choose to open or keep the export
            var openResult = ThemedMessageBox.Show($"PDF exported successfully. Do you want to open it?", "Export Complete",
                MessageBoxButton.YesNo, System.Windows.Application.Current.MainWindow);
            if (openResult == MessageBoxResult.Yes)
            {
                Process.Start(new ProcessStartInfo { FileName = saveDialog.FileName, UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(
                $"Error exporting PDF: {ex.Message}\n\n{ex.GetType().Name}\n{ex.StackTrace}",
                "Export Error",
                MessageBoxButton.OK,
                System.Windows.Application.Current.MainWindow);
            StatusMessage = "Export failed";
        }
    }

    [RelayCommand]
    private void ExportDxf()
    {
        if (Services.Licensing.TrialLimits.Refuse("Exporting")) return;
        // Export uses the board editor, which on a schematic sheet is the last board opened in
        // this project.
        if (FormboardViewModel is null)
        {
            ThemedMessageBox.Show("No formboard loaded.", "Export DXF",
                MessageBoxButton.OK, System.Windows.Application.Current.MainWindow);
            return;
        }

        var dialog = new DXFExportDialog
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        if (dialog.ShowDialog() != true) return;

        var config = dialog.Configuration;

        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "DXF Files (*.dxf)|*.dxf|All Files (*.*)|*.*",
            DefaultExt = ".dxf",
            FileName = $"{CurrentProject.Name}_export",
            OverwritePrompt = false
        };

        if (saveDialog.ShowDialog() == true)
        {
            if (System.IO.File.Exists(saveDialog.FileName) && ThemedMessageBox.Show(
                    $"'{saveDialog.FileName}' already exists.\nDo you want to replace it?",
                    "Save As",
                    MessageBoxButton.YesNo,
                    System.Windows.Application.Current.MainWindow) != MessageBoxResult.Yes) return;
            try
            {
                StatusMessage = "Exporting to DXF...";
                var dxfService = new DXFExportService(config);
                dxfService.Export(FormboardViewModel, saveDialog.FileName);
                StatusMessage = $"Exported to {Path.GetFileName(saveDialog.FileName)}";
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show($"Error exporting DXF: {ex.Message}", "Export Error",
                    MessageBoxButton.OK, System.Windows.Application.Current.MainWindow);
                StatusMessage = "Export failed";
            }
        }
    }

    /// <summary>
    /// Export a tabular document (report or annex) as PDF, Excel workbook or CSV, as chosen by
    /// the file type in the save dialog.
    /// </summary>
    private void ExportTabular(string suggestedName, string title, Func<List<TabularSection>> buildSections)
    {
        if (Services.Licensing.TrialLimits.Refuse("Exporting")) return;
        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PDF Document (*.pdf)|*.pdf|Excel Workbook (*.xlsx)|*.xlsx|CSV File (*.csv)|*.csv",
            DefaultExt = ".pdf",
            FileName = suggestedName,
            OverwritePrompt = false
        };
        if (saveDialog.ShowDialog() != true) return;
        if (File.Exists(saveDialog.FileName) && ThemedMessageBox.Show(
                $"'{saveDialog.FileName}' already exists.\nDo you want to replace it?",
                "Save As",
                MessageBoxButton.YesNo,
                System.Windows.Application.Current.MainWindow) != MessageBoxResult.Yes) return;

        try
        {
            StatusMessage = $"Exporting {title}...";
            // The sections are built only after both dialogs and inside the try, so an error while
            // building is reported like an export error.
            TabularExportService.Export(saveDialog.FileName, title, buildSections());
            StatusMessage = $"Exported to {Path.GetFileName(saveDialog.FileName)}";
            if (ThemedMessageBox.Show($"Export complete. Do you want to open it?", "Export Complete",
                    MessageBoxButton.YesNo, System.Windows.Application.Current.MainWindow) == MessageBoxResult.Yes)
            {
                Process.Start(new ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show($"Error exporting: {ex.Message}", "Export Error",
                MessageBoxButton.OK, System.Windows.Application.Current.MainWindow);
            StatusMessage = "Export failed";
        }
    }

    [RelayCommand]
    private void ExportConnectionList()
    {
        if (FormboardViewModel == null)
        {
            ThemedMessageBox.Show("No formboard loaded.", "Export Connection List",
                MessageBoxButton.OK, System.Windows.Application.Current.MainWindow);
            return;
        }

        ExportTabular(
            $"{CurrentProject.Name}_connections",
            $"{CurrentProject.Name} — Connection List",
            () => Services.HarnessTables.ConnectionList(FormboardViewModel.Data));
    }

    [RelayCommand]
    private void ExportBom()
    {
        if (FormboardViewModel == null)
        {
            ThemedMessageBox.Show("No formboard loaded.", "Export Bill of Materials",
                MessageBoxButton.OK, System.Windows.Application.Current.MainWindow);
            return;
        }

        ExportTabular(
            $"{CurrentProject.Name}_BOM",
            $"{CurrentProject.Name} — Bill of Materials",
            () => Services.HarnessTables.Bom(FormboardViewModel.Data));
    }

    /// <summary>
    /// Export the label print sheets: every label on the board grouped by its Brady part, with
    /// the designator+text rows as one table per part — the same CSV/XLSX/PDF chooser as the
    /// other standalone exports.
    /// </summary>
    [RelayCommand]
    private void ExportBradyLabels()
    {
        if (FormboardViewModel?.Data == null)
        {
            ThemedMessageBox.Show("No formboard loaded.", "Export Label Print Sheets",
                MessageBoxButton.OK, System.Windows.Application.Current.MainWindow);
            return;
        }

        // With no labels there is nothing to group. Past this point every part group has at least
        // one label.
        if (FormboardViewModel.Data.BranchLabels.Count == 0)
        {
            ThemedMessageBox.Show("This board has no labels to print.", "Export Label Print Sheets",
                MessageBoxButton.OK, System.Windows.Application.Current.MainWindow);
            return;
        }

        // Parts alphabetical, unassigned last; designators by letters then numeric part.

        ExportTabular(
            $"{CurrentProject.Name}_LabelSheets",
            $"{CurrentProject.Name} — Label Print Sheets",
            () =>
            {
                var fb = FormboardViewModel!;
                var lib = ConnectorLibraryService.Instance;
                var sections = new List<TabularSection>();

                // A missing part number becomes one group with an empty key, placed last. The rest
                // are ordered ignoring case, so keys "b", "", "A" come out as "A", "b", then the
                // empty group. Grouping itself is case-sensitive, so "p1" and "P1" form two
                // groups.
                var orderedGroups = fb.Data.BranchLabels
                    .GroupBy(l => l.BradyPartNumber ?? "")
                    .OrderBy(x => x.Key.Length == 0 ? 1 : 0)
                    .ThenBy(y => y.Key, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // One summary table first: each part's series, description, printers and label count.
                var summary = new TabularSection
                {
                    Name = "Print Summary",
                    Headers = new() { "Part Number", "Series", "Description", "Printers", "Labels" }
                };
                foreach (var grp in orderedGroups)
                {
                    // The catalogue lookup compares part numbers exactly, case included. A part
                    // not found leaves series, description and printers blank.
                    var entry = lib.LabelCatalogParts
                        .FirstOrDefault(p => p.PartNumber == grp.Key);
                    summary.Rows.Add(new List<string>
                    {
                        grp.Key.Length > 0 ? grp.Key : "(no catalog part)",
                        entry?.Series ?? "",
                        entry?.Description ?? "",
                        entry?.Printers ?? "",
                        grp.Count().ToString()
                    });
                }
                sections.Add(summary);

                // Splits a designator into its letter prefix and its number, for ordering.
                static (string Base, int Ref) SplitDesignator(string? d)
                {
                    d ??= "";
                    int i = 0;
                    while (i < d.Length && !char.IsDigit(d[i])) i++;
                    // "W12" gives ("W", 12). Any designator whose tail is missing or is not a
                    // whole number gets int.MaxValue: "CONN" or "X1A" sorts after every numbered
                    // designator with the same prefix. Numbers compare as numbers, so W2 comes
                    // before W10.
                    return (d[..i],
                            int.TryParse(d[i..], out var n) ? n : int.MaxValue);
                }

                foreach (var grp in orderedGroups)
                {
                    var labels = grp
                        .OrderBy(l => SplitDesignator(l.Designator).Base, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(l => SplitDesignator(l.Designator).Ref)
                        .ToList();
                    // One column per label line, up to four.
                    int nameLines = Math.Clamp(
                        labels.Max(l => (l.Name ?? "").Split('\n').Length), 1, 4);

                    var headers = new List<string> { "Designator" };
                    for (int i = 1; i <= nameLines; i++) headers.Add($"Line {i}");
                    var section = new TabularSection
                    {
                        Name = grp.Key.Length > 0 ? grp.Key : "No catalog part",
                        Headers = headers
                    };
                    foreach (var l in labels)
                    {
                        var lines = (l.Name ?? "").Split('\n');
                        var row = new List<string> { l.Designator ?? "" };
                        for (int i = 0; i < nameLines; i++)
                            row.Add(i < lines.Length ? lines[i].Trim() : "");
                        section.Rows.Add(row);
                    }
                    sections.Add(section);
                }
                return sections;
            });
    }

    #endregion

    [RelayCommand]
    private void DeleteSelected()
    {
        if (Services.DrawingRelease.IsLocked(ActiveSheet)) return;
        if (ActiveSheet?.SheetType != SheetType.Schematic || SchematicViewModel is null) return;
        SchematicViewModel.DeleteSelectedCommand.Execute(null); IsModified = true;
    }
    #endregion

    #region Helpers

    public bool CanClose()
    {
        if (!IsModified) return true;
        if (Services.Licensing.TrialLimits.Active)
            return ConfirmDiscardOnTrial("Exit IxdeLor");

        var result = ThemedMessageBox.Show("Do you want to save changes before closing?", "Unsaved Changes",
            MessageBoxButton.YesNoCancel, System.Windows.Application.Current.MainWindow);

        if (result == MessageBoxResult.Cancel) return false;
        if (result == MessageBoxResult.Yes) return SaveAndWait();

        return true;
    }

    /// <summary>
    /// A content edit narrower than one workbench snapshot. The formboard text box writes straight
    /// into the board's collection on each keystroke, which is fine in place but leaves no undo.
    /// The panel reports those edits by comparing against a copy held here; this puts them on the
    /// undo stack.
    /// </summary>
    private object? _undoNetBaseline;
    private Guid _undoNetSheetId;
    private int  _undoNetVersion;
    private UnrecordedEdit? _undoNetLast;
    /// <summary>How long a typing edit keeps merging into one undo entry.</summary>
    private static readonly TimeSpan UndoNetTypingWindow = TimeSpan.FromSeconds(1.5);

    private sealed class UnrecordedEdit
    {
        public object Before = null!;
        public object After = null!;
        public DateTime At;

        /// <summary>
        /// A keystroke made this edit. A click's edit is one deliberate step, so it must never pool
        /// with a typing edit: a burst typed just before a click is one entry, and the click's edit
        /// is its own.
        /// </summary>
        public bool Keyboard;
    }

    /// <summary>
    /// Record an edit to the active sheet that bypassed the undo stack, as an undo entry.
    /// Returns whether this added (or extended) an undo entry, so the caller can draw the undo highlight.
    /// </summary>
    public bool RecordUnrecordedEdit(bool fromKeyboard = false)
    {
        var sheet = ActiveSheet;
        var schematic = sheet?.SheetType == SheetType.Schematic ? SchematicViewModel : null;
        var board = sheet?.SheetType == SheetType.Formboard ? FormboardViewModel : null;
        object? content = schematic?.Data ?? (object?)board?.Data;
        // With no active sheet or no editor data, the baseline and last entry are cleared, so a
        // later edit is never compared against another sheet's content.
        if (sheet is null || content is null) { _undoNetBaseline = null; _undoNetLast = null; return false; }

        int version = schematic?.UndoVersion ?? board!.UndoManager.Version;
        // The first call for a sheet, or a change of sheet or content type, only takes a baseline.
        // There is nothing yet to compare against, so nothing is recorded.
        if (_undoNetBaseline is null || _undoNetSheetId != sheet.Id
            || _undoNetBaseline.GetType() != content.GetType())
        {
            _undoNetSheetId = sheet.Id;
            _undoNetBaseline = HarnessSnapshot.CopySharingBytes(content);
            _undoNetVersion = version;
            _undoNetLast = null;
            return false;
        }

        // Content matching the baseline is not an edit. A version change here means an undo or
        // redo happened, so the last entry is dropped and the next burst cannot extend it.
        if (HarnessSnapshot.SameContent(content, _undoNetBaseline))
        {
            // Content is back to what it was; if a recorded edit has since been undone, a later
            // burst must not merge into that stale entry.
            if (version != _undoNetVersion)
                _undoNetLast = null;
            _undoNetVersion = version;
            return false;
        }

        var now = HarnessSnapshot.CopySharingBytes(content);

        // A version change means the edits went through the sheet's own undo stack. Either way,
        // do not add a second entry on top.
        if (version != _undoNetVersion || DrawingRelease.IsLocked(sheet))
        {
            _undoNetBaseline = now;
            _undoNetVersion = version;
            _undoNetLast = null;
            return false;
        }

        // Coalesce a run of typing edits into one undo entry, extending the entry's own
        // after-snapshot.
        Guid capturedSheetId = sheet.Id;
        var now2 = DateTime.UtcNow;
        // Merge only burst-to-burst, within the window. A click's edit between two bursts must
        // split them.
        if (fromKeyboard && _undoNetLast is { Keyboard: true, } last2 && now2 - last2.At < UndoNetTypingWindow)
        {
            // The UndoAction closures hold this same edit object, so moving its After forward also
            // moves what Redo restores. The whole burst stays one entry, going from the content
            // before the burst to the latest keystroke.
            last2.After = now;          // the whole burst is one entry taking the content from before the burst to now
            // The window is measured from the last keystroke, not the first. Keystrokes at 0.0 s,
            // 1.0 s and 2.2 s form one entry, while a pause of 1.5 s or more starts a new one.
            last2.At = now2;            // still typing, so further keystrokes keep joining this entry
            _undoNetBaseline = now;
            return true;
        }
        var edit = new UnrecordedEdit { Before = _undoNetBaseline, After = now, At = now2, Keyboard = fromKeyboard };
        if (schematic is not null)
        {
            schematic.RegisterExternalUndo(
                () => RestoreSheetContent(capturedSheetId, edit.Before),
                () => RestoreSheetContent(capturedSheetId, edit.After));
            // The version is read after registering, so the entry just added is not taken on the
            // next call as an edit that went through the sheet's own stack.
            _undoNetVersion = schematic.UndoVersion;   // the record must not double back
        }
        else
        {
            board!.UndoManager.RegisterAction(new UndoAction
            {
                Type = UndoActionType.WorkbenchEdit,
                Description = "Edit",
                UndoCallback = () => RestoreSheetContent(capturedSheetId, edit.Before),
                RedoCallback = () => RestoreSheetContent(capturedSheetId, edit.After)
            });
            // Same as for the schematic: the version that follows this registration becomes the
            // new reference point.
            _undoNetVersion = board.UndoManager.Version;
        }
        _undoNetBaseline = now;
        _undoNetLast = edit;
        return true;
    }

    private void RestoreSheetContent(Guid sheetId, object source)
    {
        var sheet = CurrentProject.Sheets.FirstOrDefault(s => s.Id == sheetId);
        if (sheet is null) return;
        using var _ = WireIdentityPolicy.RestoreScope();
        if (source is SchematicData schematic)
        {
            // The sheet and its editor receive the result of CopySharingBytes, not the object the
            // undo entry holds.
            var copy = HarnessSnapshot.CopySharingBytes(schematic);
            sheet.SchematicData = copy;
            if (_schematicEditors.TryGetValue(sheetId, out var editor)) editor.SetData(copy);
        }
        else if (source is FormboardData formboard)
        {
            var copy = HarnessSnapshot.CopySharingBytes(formboard);
            sheet.FormboardData = copy;
            if (_formboardEditors.TryGetValue(sheetId, out var editor))
            {
                editor.SetData(copy);
                // A restore counts as an unsaved board change even when it returns to the saved
                // content.
                editor.HasUnsavedChanges = true;
            }
        }
        MarkDocumentChanged();
        // Raised even though no snapshot was restored: the panel and its status bar are reading the
        // sheet and have to be redrawn.
        WorkbenchDataChanged?.Invoke();
    }

    /// <summary>
    /// Case-and-format-insensitive hex-to-hex key: 'ff0000', 'FF0000' and '#ff0000' all map to
    /// 'FF0000', and a 3-digit shorthand expands to 6. Named colours and anything else that is not
    /// hex return null and are therefore never matched.
    /// </summary>
    private static string? HexKey(string? colour)
    {
        // " #abc " becomes "AABBCC", and "ff0000", "FF0000" and "#ff0000" all become "FF0000".
        // "red" or a five-digit value give null.
        var s = (colour ?? "").Trim().TrimStart('#').ToUpperInvariant();
        if (s.Length == 3)
            s = $"{s[0]}{s[0]}{s[1]}{s[1]}{s[2]}{s[2]}";
        if (s.Length != 6 || !s.All(Uri.IsHexDigit)) return null;
        return s;
    }

    /// <summary>
    /// Repaint schematic connections of the listed colours with a new one.
    /// <para>
    /// A connection's colour is copied when the connection is made, so a palette change does not
    /// reach existing connections on its own. Matching is by colour (main or stripe). Locked
    /// drawings are skipped — releasing is what unlocks them, and a repaint is a write. Returns
    /// the number of connections changed (0 = nothing to do); with <paramref name="apply"/> false
    /// it only counts.
    /// </para>
    /// </summary>
    public int RecolorSchematicWires(IEnumerable<string> oldHexes, string newHex, bool apply)
    {
        string? target = HexKey(newHex);
        // Unreadable entries and entries equal to the target are dropped, and the set merges
        // spellings of one colour. If newHex is "#ff0000" and the only old colour is "f00",
        // nothing is left and 0 is returned.
        var old = oldHexes.Select(HexKey).Where(h => h is not null && h != target).ToHashSet()!;
        if (target is null || old.Count == 0) return 0;

        int changed = 0;
        foreach (var sheet in CurrentProject.Sheets)
        {
            var schematic = sheet.SchematicData;
            if (sheet.SheetType != SheetType.Schematic || schematic is null) continue;
            if (DrawingRelease.IsLocked(sheet)) continue;

            // A wire whose main and stripe colours both match is counted once, and both colours
            // are repainted.
            var hit = schematic.Wires
                .Where(w => old.Contains(HexKey(w.Color)) || old.Contains(HexKey(w.StripeColor)))
                .ToList();
            if (hit.Count == 0) continue;
            changed += hit.Count;
            // When only counting, nothing is changed and nothing is marked modified.
            if (!apply) continue;

            // Through the sheet's own stack, so Ctrl+Z restores the old colours one repaint at a time.
            if (!_schematicEditors.TryGetValue(sheet.Id, out var editor))
                _schematicEditors[sheet.Id] = editor = new SchematicViewModel(schematic);
            // One undo state per sheet, taken before any wire on it changes. Ctrl+Z then reverts
            // the whole repaint on that sheet in one step.
            editor.SaveUndoState();
            foreach (var w in hit)
            {
                if (old.Contains(HexKey(w.Color))) w.Color = "#" + target;
                if (old.Contains(HexKey(w.StripeColor))) w.StripeColor = "#" + target;
            }
            sheet.ModifiedAt = DateTime.Now;
        }

        if (apply && changed > 0)
        {
            MarkDocumentChanged();
            WorkbenchDataChanged?.Invoke();
        }
        return changed;
    }

    /// <summary>
    /// Capture the complete workbench, including embedded templates and every connector used by
    /// any sheet.
    /// </summary>
    public HarnessSnapshot CaptureWorkbenchSnapshot()
    {
        // The active sheet is written into the project first, so the snapshot records which sheet
        // was in front.
        CurrentProject.ActiveSheetId = ActiveSheet?.Id;
        var snapshot = HarnessSnapshot.Capture(CurrentProject);
        var connectorIds = snapshot.Project.Sheets
            .SelectMany(s => s.SchematicData?.Symbols ?? new List<SymbolInstance>())
            .Where(s => s.ConnectorId.HasValue).Select(s => s.ConnectorId!.Value).ToHashSet();
        // Only library connectors used by a symbol and not already in the project are added, each
        // once.
        foreach (var connector in ConnectorLibraryService.Instance.Connectors)
        {
            if (!connectorIds.Contains(connector.Id) ||
                snapshot.Project.Connectors.Any(c => c.Id == connector.Id)) continue;
            snapshot.Project.Connectors.Add(HarnessSnapshot.Copy(connector));
        }
        var templateIds = snapshot.Project.Sheets
            .SelectMany(s => s.SchematicData?.Symbols ?? new List<SymbolInstance>())
            .Where(s => s.TemplateId.HasValue).Select(s => s.TemplateId!.Value)
            .Concat(snapshot.Project.Sheets
                .SelectMany(s => s.FormboardData?.Nodes ?? new List<FormboardNode>())
                .Where(n => n.TemplateId.HasValue).Select(n => n.TemplateId!.Value)).ToHashSet();
        // Embedded templates come before library ones, so when both share an id, the embedded one
        // is kept.
        snapshot.Templates = CurrentProject.EmbeddedSymbolTemplates
            .Concat(ConnectorLibraryService.Instance.SymbolTemplates)
            .Where(t => templateIds.Contains(t.Id))
            .GroupBy(t => t.Id)
            .Select(g => HarnessSnapshot.Copy(g.First()))
            .ToList();
        // The project's effective badge, so Ctrl+Z restores a changed style.
        snapshot.LabelBadge = HarnessSnapshot.Copy(
            CurrentProject.EmbeddedLabelBadge ?? ConnectorLibraryService.Instance.LabelBadge);
        return snapshot;
    }

    /// <summary>Apply one Spec transfer while it is open, with its own undo step.</summary>
    public void ApplyWorkbenchSnapshot(HarnessSnapshot before, HarnessSnapshot after, string description)
    {
        // A snapshot with no active sheet, or from another project, is refused before anything is
        // touched.
        var sheetId = before.ActiveSheetId ?? throw new InvalidOperationException("Select a sheet first.");
        if (CurrentProject.Id != before.ProjectId)
            throw new InvalidOperationException("The open project changed. Generate a fresh preview.");
        FormboardSheet SheetOf(HarnessSnapshot snap) =>
            CurrentProject.Sheets.FirstOrDefault(s => s.Id == sheetId)
            ?? throw new InvalidOperationException("The sheet was removed.");
        var sheet = SheetOf(before);
        void Apply(HarnessSnapshot source)
        {
            using var _ = WireIdentityPolicy.RestoreScope();
            var snapped = source.Project.Sheets.First(s => s.Id == sheetId);
            if (sheet.SheetType == SheetType.Schematic)
            {
                sheet.SchematicData = HarnessSnapshot.Copy(snapped.SchematicData);
                if (_schematicEditors.TryGetValue(sheetId, out var ed)) ed.SetData(sheet.SchematicData);
            }
            else
            {
                sheet.FormboardData = HarnessSnapshot.Copy(snapped.FormboardData);
                if (_formboardEditors.TryGetValue(sheetId, out var ed)) ed.SetData(sheet.FormboardData);
            }
            // The workflow settings ride through and back with the snapshot...
            CurrentProject.IxdeLorWorkflow = HarnessSnapshot.Copy(source.Project.IxdeLorWorkflow);
            // ...and so do the embedded templates, the label badge and any connector types the
            // project does not yet hold.
            CurrentProject.EmbeddedSymbolTemplates = HarnessSnapshot.Copy(source.Templates);
            CurrentProject.EmbeddedLabelBadge = HarnessSnapshot.Copy(source.LabelBadge);
            // Connectors are only ever added here. Applying "before" does not remove the ones
            // "after" brought in.
            foreach (var part in source.Project.Connectors)
                if (CurrentProject.Connectors.All(c => c.Id != part.Id))
                    CurrentProject.Connectors.Add(HarnessSnapshot.Copy(part));
            MarkDocumentChanged();
            // The workbench has to be told directly so the panels redraw the transferred content.
            WorkbenchDataChanged?.Invoke();
        }
        // The new state goes in first. Only a sheet whose editor is cached gets an undo entry;
        // otherwise the transfer is applied with no entry.
        Apply(after);
        if (sheet.SheetType == SheetType.Schematic && _schematicEditors.TryGetValue(sheetId, out var schematic))
            schematic.RegisterExternalUndo(() => Apply(before), () => Apply(after));
        else if (_formboardEditors.TryGetValue(sheetId, out var board))
            board.UndoManager.RegisterAction(new UndoAction
            {
                Type = UndoActionType.WorkbenchEdit, Description = description,
                UndoCallback = () => Apply(before), RedoCallback = () => Apply(after)
            });
    }

    /// <summary>
    /// Tell the workbench a sheet's content just changed, so the project is marked modified and
    /// the panels redraw.
    /// </summary>
    public void NotifySheetEdited()
    {
        MarkDocumentChanged();
        WorkbenchDataChanged?.Invoke();
    }

    /// <summary>
    /// Open a recovery revision as an unsaved project copy with no file path; its embedded
    /// catalogue is restored exactly.
    /// </summary>
    public void OpenRecoveredProject(HarnessSnapshot snapshot)
    {
        var project = HarnessSnapshot.Copy(snapshot.Project);
        // No file path, so saving the recovered copy can never overwrite the original file.
        project.FilePath = "";
        // The path is cleared before the copy takes over the window.
        CurrentProject = project;
        project.EmbeddedSymbolTemplates = HarnessSnapshot.Copy(snapshot.Templates);
        project.EmbeddedLabelBadge = HarnessSnapshot.Copy(snapshot.LabelBadge);
        Sheets.Clear();
        foreach (var sheet in project.Sheets) Sheets.Add(sheet);
        ActiveSheet = project.ActiveSheet;
        // Marked changed so closing the recovered copy prompts before it is lost.
        MarkDocumentChanged();
        // A recovered revision replaces the whole document, so every panel on it is stale.
        WorkbenchDataChanged?.Invoke();
        StatusMessage = "Recovered revision opened as an unsaved copy. Use Save As to keep it.";
    }

    public void UndoActiveSheet()
    {
        // Nothing is marked changed when the active editor has nothing to undo.
        if (!CanUndo) return;
        if (ActiveSheet?.SheetType == SheetType.Schematic)
            SchematicViewModel?.Undo();
        else
            FormboardViewModel?.Undo();
        // The revision advances even when Undo brings the content back to an earlier state, so
        // caches keyed on it still rebuild.
        MarkDocumentChanged();
        WorkbenchDataChanged?.Invoke();
    }

    public void RedoActiveSheet()
    {
        // Nothing is marked changed when the active editor has nothing to redo.
        if (!CanRedo) return;
        if (ActiveSheet?.SheetType == SheetType.Schematic)
            SchematicViewModel?.Redo();
        else
            FormboardViewModel?.Redo();
        MarkDocumentChanged();
        WorkbenchDataChanged?.Invoke();
    }

    /// <summary>
    /// Undo or redo on one board editor, which need not be the active sheet's: a floated formboard
    /// canvas keeps its board while a schematic sheet is active. Honours that board's release lock.
    /// </summary>
    public void UndoFormboard(FormboardViewModel board, bool redo)
    {
        if (Services.DrawingRelease.IsLocked(Sheets.FirstOrDefault(s => s.FormboardData == board.Data))) return;
        if (!(redo ? board.UndoManager.CanRedo : board.UndoManager.CanUndo)) return;
        if (redo) board.Redo(); else board.Undo();
        MarkDocumentChanged();
        WorkbenchDataChanged?.Invoke();
    }

    partial void OnCurrentProjectChanged(Project value)
    {
        ProjectImageLibraryService.ActiveProject = value;
        // The presence lease belonged to the previously open document.
        ReleasePresence();
        // A different document means every editor is stale; the next sheet selection builds fresh ones.
        _schematicEditors.Clear();
        _formboardEditors.Clear();
        SchematicViewModel = null;
        FormboardViewModel = null;
        // Advance the revision here too, not only in a selection that happens to follow: any cache
        // keyed on document content is also keyed on this.
        DocumentRevision++;
    }

    /// <summary>
    /// A null sheet clears both editors, so commands that check them find nothing to act on.
    /// </summary>
    partial void OnActiveSheetChanged(FormboardSheet? value)
    {
        if (value is null)
        {
            SchematicViewModel = null;
            FormboardViewModel = null;
            return;
        }
        CurrentProject.ActiveSheetId = value.Id;

        if (value.SheetType == SheetType.Schematic)
        {
            if (value.SchematicData is not null)
            {
                // Each sheet keeps its ViewModel (with its selection and undo stacks) in a cache
                // keyed by sheet id for as long as the project stays open.
                SchematicViewModel = _schematicEditors.TryGetValue(value.Id, out var cached)
                    ? cached
                    : new SchematicViewModel(value.SchematicData);
            }
            else
            {
                // A sheet with no content gets an empty one, and a fresh editor over it.
                value.SchematicData = new SchematicData();
                SchematicViewModel = new SchematicViewModel(value.SchematicData);
            }
            _schematicEditors[value.Id] = SchematicViewModel;
            // Assigned with = rather than +=, so selecting a sheet again replaces the handler
            // instead of stacking another.
            SchematicViewModel.OnModified = () => MarkDocumentChanged();
            // The sheet follows its editor whenever the editor swaps in new data, so saves and
            // snapshots read what is on screen.
            SchematicViewModel.OnDataReplaced = newData => value.SchematicData = newData;
        }
        else if (value.SheetType == SheetType.Formboard)
        {
            if (value.FormboardData is not null)
            {
                FormboardViewModel = _formboardEditors.TryGetValue(value.Id, out var cached)
                    ? cached
                    : new FormboardViewModel(value.FormboardData);
            }
            else
            {
                value.FormboardData = new FormboardData();
                FormboardViewModel = new FormboardViewModel(value.FormboardData);
            }
            _formboardEditors[value.Id] = FormboardViewModel;
            FormboardViewModel.OnModified = () => MarkDocumentChanged();
            // Board data replaced by the editor also makes the panels redraw.
            FormboardViewModel.OnDataReplaced = newData => { value.FormboardData = newData; WorkbenchDataChanged?.Invoke(); };
        }
    }

    partial void OnIsModifiedChanged(bool value)
    {
        UpdateWindowTitle();
    }

    #endregion
}
