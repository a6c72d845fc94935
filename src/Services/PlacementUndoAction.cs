using IxdeLor.Services;

namespace IxdeLor.Undo;

/// <summary>
/// An undo step that puts an element back to a captured placement: undo applies the before state,
/// redo the after state.
/// </summary>
public sealed class PlacementUndoAction<TState> : UndoAction
{
    public PlacementUndoAction(Action<TState> apply, TState before, TState after, string description)
    {
        Type = UndoActionType.WorkbenchEdit;
        Description = description;
        UndoCallback = () => apply(before);
        RedoCallback = () => apply(after);
    }
}
