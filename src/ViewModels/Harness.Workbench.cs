/*
 * Keeps a background-built circuit index and review issues in step with the project open in
 * MainViewModel, stages edits as previews that are checked before they are applied, and writes
 * recovery checkpoints on a one-minute timer. Every async path captures a snapshot, a counter and
 * DocumentRevision before leaving the UI thread. It then drops or rejects its result if any of
 * these moved while it ran. Busy serialises checkpoint save and restore, and Changed tells
 * listeners to re-read state. Callers build a preview with ProposeAsync and then call Apply or
 * Discard. Dispose detaches the events and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.Services.Licensing;
using IxdeLor.ViewModels;

namespace IxdeLor.ViewModels
{
    /// <summary>
    /// Revision and Before must still match the live project for Apply to accept this. Stamp is the
    /// content stamp of Before.
    /// </summary>
    public sealed record HarnessProposal(
        string Title,
        long Revision, string Stamp,
        HarnessSnapshot Before,
        HarnessSnapshot After,
        IReadOnlyList<HarnessChange> Changes);

    public sealed class HarnessWorkbench : IDisposable
    {
        private readonly MainViewModel _main;
        private readonly DispatcherTimer _recoveryTimer;
        /// <summary>
        /// _generation invalidates in-flight refreshes. _proposalGeneration invalidates in-flight
        /// previews and is bumped by both ProposeAsync and Discard.
        /// </summary>
        private long _generation, _proposalGeneration;
        /// <summary>
        /// Content stamp of the last automatic checkpoint. RestoreAsync resets it to null so the
        /// next tick saves again.
        /// </summary>
        private string? _lastCheckpointStamp;

        public HarnessCheckpointStore Checkpoints { get; }
        public HarnessCircuitIndex? Index { get; private set; }
        public IReadOnlyList<HarnessReviewIssue> Issues { get; private set; } = Array.Empty<HarnessReviewIssue>();
        public HarnessProposal? Proposal { get; private set; }
        public bool Busy { get; private set; }

        public HashSet<HarnessItemKey> Selection { get; set; } = new();
        public HashSet<HarnessItemKey> TraceSelection { get; private set; } = new();
        /// <summary>
        /// EditSelection falls back to this only when Selection is empty.
        /// </summary>
        public Func<HashSet<HarnessItemKey>>? CanvasSelection { get; set; }

        public event Action<HarnessItemKey, HashSet<HarnessItemKey>>? FocusRequested;
        public event Action? Changed;
        public event Action<string>? Status;

        public HarnessWorkbench(MainViewModel main,
                                HarnessCheckpointStore? store = null)
        {
            _main = main; Checkpoints = store ?? new();
            _main.WorkbenchDataChanged += ModelChanged;
            _main.PropertyChanged += MainChanged;
            // DispatcherTimer ticks run on the creating thread's dispatcher, so RecoveryTick reads
            // _main and Mouse there.
            _recoveryTimer = new() { Interval = TimeSpan.FromMinutes(1) };
            _recoveryTimer.Tick += RecoveryTick; _recoveryTimer.Start();
        }

        private void MainChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A project switch clears the preview and selections. It also bumps _generation so a
            // refresh still computing for the old project discards its result.
            if (e.PropertyName == "CurrentProject") { Proposal = null; Selection.Clear(); TraceSelection.Clear(); _generation++; }
            if (e.PropertyName is "CurrentProject" or "ActiveSheet") ModelChanged();
        }
        /// <summary>
        /// Async void event handler: exceptions are reported through Status instead of escaping to
        /// the dispatcher.
        /// </summary>
        private async void ModelChanged()
        { try { await RefreshAsync(); } catch (Exception e) { Status?.Invoke(e.Message); } }

        private async void RecoveryTick(object? sender, EventArgs e)
        {
            // A project loaded during a trial must never be re-saved when you
            // sign in on the same machine.
            if (TrialLimits.Active) return;
            // Skips while a save or restore runs, when nothing is modified, when there are no
            // sheets, or mid mouse drag, so no checkpoint is taken during a gesture.
            if (Busy || !_main.IsModified || _main.Sheets.Count == 0 || Mouse.Captured != null || Mouse.LeftButton == MouseButtonState.Pressed) return;
            try
            {
                var snapshot = Capture();
                string stamp = await Task.Run(() => HarnessSnapshot.ContentStamp(snapshot.Project));
                // Unchanged content since the last automatic checkpoint writes nothing. The stamp
                // is recorded only after the save succeeds, so a failed save is retried on the
                // next tick.
                if (stamp == _lastCheckpointStamp) return;
                await SaveCheckpointAsync("Automatic recovery", true, snapshot);
                _lastCheckpointStamp = stamp;
            }
            catch (Exception ex) { Status?.Invoke("Recovery checkpoint failed: " + ex.Message); }
        }

        public HarnessSnapshot Capture() => _main.CaptureWorkbenchSnapshot();
        public async Task RefreshAsync()
        {
            var snapshot = Capture();
            // Generation and revision are captured before the await so the result can be checked
            // against them afterwards.
            long generation = ++_generation;
            long revision = _main.DocumentRevision;
            var result = await Task.Run(() =>
            {
                var index = new HarnessCircuitIndex(snapshot);
                return (index, index.Review(snapshot.Project.IxdeLorWorkflow), HarnessSnapshot.ContentStamp(snapshot.Project));
            });
            // A newer refresh, a project switch, a revision change or differing content silently
            // discards the result, so a stale index never replaces a newer one.
            if (generation != _generation || _main.CurrentProject.Id != snapshot.ProjectId
                || _main.DocumentRevision != revision || !snapshot.HasSameContent(Capture())) return;
            Index = result.index; Issues = result.Item2; Changed?.Invoke();
        }

        public async Task ProposeAsync(string title, Action<HarnessSnapshot> edit)
        {
            // Clears the previous preview first so the UI does not show it while the new one is
            // built.
            Proposal = null; Changed?.Invoke();
            long generation = ++_proposalGeneration;
            long revision = _main.DocumentRevision;
            var before = Capture();
            // The edit works on a copy. Before stays as captured for the diff and for the checks
            // in Apply.
            var after = before.Copy();
            edit(after);
            // Identity is an engineering datum: a read-modify-write (Clone +
            // editor Apply) may carry no Id. The normalizer upstream only sees
            // mutations that DID identify themselves, so refuse - before the
            // await, on the UI thread - anything that vaporizes back here.
            foreach (var sheet in after.Project.Sheets)
            {
                // Each edited sheet is compared with the same-Id sheet in Before. A sheet with no
                // match is compared against an empty wire list.
                string? error = WireIdentityPolicy.IntroducedError(
                    before.Project.Sheets
                          .FirstOrDefault(s => s.Id == sheet.Id)
                          ?.Wires() ?? Array.Empty<INamedHarnessWire>(),
                    sheet.Wires());
                if (error != null) throw new WireIdentityException(error);
            }

            var result = await Task.Run(() =>
                (HarnessCheckpointStore.Compare(before, after),
                 HarnessSnapshot.ContentStamp(before.Project)));

            // Unlike RefreshAsync, a stale preview throws. The active sheet must match here as
            // well.
            if (generation != _proposalGeneration || revision != _main.DocumentRevision
                || before.ProjectId != _main.CurrentProject.Id || before.ActiveSheetId != _main.ActiveSheet?.Id
                || !before.HasSameContent(Capture()))
                throw new InvalidOperationException("The project changed while preparing this preview. Generate a fresh preview.");
            var changes = result.Item1;
            // An edit that changes nothing is rejected instead of being stored as an empty
            // proposal.
            if (changes.Count == 0) throw new InvalidOperationException("The preview contains no changes.");
            Proposal = new HarnessProposal(title, revision, result.Item2, before, after, changes);
            Changed?.Invoke(); Status?.Invoke($"{title}: review {changes.Count} changes, then Apply.");
        }
        public void Apply()
        {
            var proposal = Proposal ?? throw new InvalidOperationException("Generate a preview first.");
            var current = Capture();
            // The checks are repeated because the project may be edited between preview and Apply.
            // Failure also drops the proposal, so a retry needs a new preview.
            if (current.ProjectId != proposal.Before.ProjectId || _main.DocumentRevision != proposal.Revision
                || current.ActiveSheetId != proposal.Before.ActiveSheetId || !current.HasSameContent(proposal.Before))
            {
                Proposal = null; Changed?.Invoke();
                throw new InvalidOperationException("The project changed after this preview. Generate a fresh preview before applying.");
            }
            _main.ApplyWorkbenchSnapshot(proposal.Before, proposal.After, proposal.Title);
            Proposal = null; Changed?.Invoke(); Status?.Invoke(proposal.Title + " applied. Undo reverses this operation.");
        }
        /// <summary>
        /// Bumping the counter makes a ProposeAsync still awaiting throw instead of installing its
        /// proposal.
        /// </summary>
        public void Discard() { _proposalGeneration++; Proposal = null; Changed?.Invoke(); }

        /// <summary>
        /// Returns the live Selection set, not a copy, when it is non-empty. Otherwise it returns
        /// the canvas result, or a new empty set.
        /// </summary>
        public HashSet<HarnessItemKey> EditSelection() => Selection.Count > 0 ? Selection :
            CanvasSelection?.Invoke() ?? new();
        public void Trace(HarnessCircuitWire wire)
        {
            // Without an index the trace is an empty set.
            TraceSelection = Index?.Trace(wire.Id) ?? new();
            FocusRequested?.Invoke(wire.Key, TraceSelection); Changed?.Invoke();
        }
        public void Focus(HarnessItemKey key) => FocusRequested?.Invoke(key, TraceSelection);

        public void ClearTrace()
        {
            TraceSelection.Clear();
            // Sends the default key together with the now-empty set.
            FocusRequested?.Invoke(default, TraceSelection);
            Changed?.Invoke();
        }

        public void Undo() => _main.UndoActiveSheet();
        public void Redo() => _main.RedoActiveSheet();

        public async Task<HarnessCheckpoint> SaveCheckpointAsync(string label, bool automatic = false,
                                                                 HarnessSnapshot? snapshot = null)
        {
            // Busy is checked and set before any await, so a second call throws instead of
            // overlapping.
            if (Busy) throw new InvalidOperationException("Wait for the current operation to finish.");
            Busy = true; Changed?.Invoke();
            // The timer passes the snapshot it stamped, so the saved content matches
            // _lastCheckpointStamp.
            try { return await Checkpoints.SaveAsync(snapshot ?? Capture(), label, automatic); }
            finally { Busy = false; Changed?.Invoke(); }
        }

        public async Task RestoreAsync(HarnessCheckpoint checkpoint)
        {
            if (Busy) throw new InvalidOperationException("Wait for the current operation to finish.");
            Busy = true; Changed?.Invoke();
            var current = Capture();
            // The live state is captured before any await so later changes can be detected.
            long revision = _main.DocumentRevision;
            try
            {
                var recovered = await Checkpoints.LoadAsync(checkpoint);
                // Protect the live project before replacing it.
                await Checkpoints.SaveAsync(current, "Before recovery restore");
                // The pre-restore checkpoint is already saved, so on this failure the live work
                // remains recoverable.
                if (_main.CurrentProject.Id != current.ProjectId || _main.DocumentRevision != revision || !Capture().HasSameContent(current))
                    throw new InvalidOperationException("The project changed during recovery. Its saved checkpoint is retained; retry restore to preserve the latest work.");
                _main.OpenRecoveredProject(recovered);
                // Resetting the stamp makes the next timer tick checkpoint the recovered project
                // if it is modified.
                Proposal = null; TraceSelection.Clear(); Selection.Clear(); _lastCheckpointStamp = null;
                Status?.Invoke("Recovered revision opened as an unsaved copy. Save As to keep it.");
            }
            finally { Busy = false; Changed?.Invoke(); }
        }

        public void Dispose()
        {
            _recoveryTimer.Stop();
            // Unsubscribing keeps _main from holding this workbench through its event handlers.
            _main.WorkbenchDataChanged -= ModelChanged; _main.PropertyChanged -= MainChanged;
        }
    }
}
