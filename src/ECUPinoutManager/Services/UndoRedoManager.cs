/*
 * Records project snapshots as compact JSON strings on an undo stack and a redo stack, so a
 * project can be stepped back and forward. SaveState pushes a snapshot of the given project and
 * clears redo. Undo and Redo each push the current project onto the opposite stack and return a
 * new Project deserialized from the popped snapshot. The caller must use that new object in place
 * of the one it passed in.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ECUPinoutManager.Models;

namespace ECUPinoutManager.Services
{
    public class UndoRedoManager
    {
        private readonly Stack<string> _undoStack = new Stack<string>();
        private readonly Stack<string> _redoStack = new Stack<string>();
        private const int MaxStackSize = 50;
        /// <summary>
        /// Set while Undo or Redo runs, including while their StateChanged handlers execute, so a
        /// handler that calls SaveState records nothing.
        /// </summary>
        private bool _isUndoRedoOperation = false;

        public event EventHandler StateChanged;

        public bool CanUndo => _undoStack.Count > 0;
        public bool CanRedo => _redoStack.Count > 0;

        public void SaveState(Project project)
        {
            if (_isUndoRedoOperation || project == null) return;

            var state = SerializeProject(project);
            
            // Don't save duplicate states
            if (_undoStack.Count > 0 && _undoStack.Peek() == state)
                return;

            _undoStack.Push(state);
            _redoStack.Clear(); // Clear redo stack when new action is performed

            // Limit stack size
            if (_undoStack.Count > MaxStackSize)
            {
                // Enumerating a Stack yields the newest first, so the list's last item is the
                // oldest snapshot; removing it and pushing the rest back from the end rebuilds the
                // stack in its old order. For example, 51 entries become 50 with the newest still
                // on top.
                var tempList = new List<string>(_undoStack);
                tempList.RemoveAt(tempList.Count - 1);
                _undoStack.Clear();
                for (int i = tempList.Count - 1; i >= 0; i--)
                    _undoStack.Push(tempList[i]);
            }

            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        public Project Undo(Project currentProject)
        {
            // With nothing to undo or no project, the same object comes back unchanged and no
            // event fires.
            if (!CanUndo || currentProject == null) return currentProject;

            _isUndoRedoOperation = true;
            try
            {
                // Save current state to redo stack
                var currentState = SerializeProject(currentProject);
                _redoStack.Push(currentState);

                // Get previous state
                var previousState = _undoStack.Pop();
                var project = DeserializeProject(previousState);

                StateChanged?.Invoke(this, EventArgs.Empty);
                return project;
            }
            finally
            {
                _isUndoRedoOperation = false;
            }
        }

        public Project Redo(Project currentProject)
        {
            if (!CanRedo || currentProject == null) return currentProject;

            _isUndoRedoOperation = true;
            try
            {
                // Save current state to undo stack
                var currentState = SerializeProject(currentProject);
                _undoStack.Push(currentState);

                // Get next state
                var nextState = _redoStack.Pop();
                var project = DeserializeProject(nextState);

                StateChanged?.Invoke(this, EventArgs.Empty);
                return project;
            }
            finally
            {
                _isUndoRedoOperation = false;
            }
        }

        public void Clear()
        {
            _undoStack.Clear();
            _redoStack.Clear();
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        private string SerializeProject(Project project)
        {
            // Null members are left out of the snapshot, so on restore they keep whatever value a
            // new Project gives them.
            var settings = new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                NullValueHandling = NullValueHandling.Ignore
            };
            return JsonConvert.SerializeObject(project, settings);
        }

        private Project DeserializeProject(string state)
        {
            return JsonConvert.DeserializeObject<Project>(state);
        }
    }
}
