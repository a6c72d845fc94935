using System;

namespace IxdeLor.Services;

/// <summary>
/// Lets a hidden canvas skip its redraw when it is shown again on the same drawing, unchanged.
/// Remember takes a copy of the drawing as it was drawn; Unchanged compares the drawing with it.
/// Anything that can change the look without touching the drawing (another window, the library)
/// calls <see cref="OutsideChange"/>, which makes every remembered state stale.
/// </summary>
public sealed class CanvasRedrawGate
{
    private static int _outsideEpoch;

    private object? _viewModel;
    private object? _data;
    private object? _extra;
    private object? _snapshot;
    private int _epoch;

    /// <summary>Marks every canvas's remembered drawing as possibly out of date.</summary>
    public static void OutsideChange() => _outsideEpoch++;

    public void Remember(object viewModel, object? data, object? extra)
    {
        _viewModel = viewModel;
        _data = data;
        _extra = extra;
        _snapshot = data == null ? null : HarnessSnapshot.CopySharingBytes(data);
        _epoch = _outsideEpoch;
    }

    public void Forget()
    {
        _viewModel = _data = _extra = _snapshot = null;
    }

    /// <summary>True when the same view model and data are shown, with the same content, and nothing outside changed.</summary>
    public bool Unchanged(object? viewModel, object? data, object? extra)
    {
        if (_viewModel == null || viewModel == null) return false;
        if (!ReferenceEquals(_viewModel, viewModel) || !ReferenceEquals(_data, data) || !Equals(_extra, extra))
            return false;
        if (_epoch != _outsideEpoch) return false;
        return data == null || HarnessSnapshot.SameContent(data, _snapshot);
    }
}
