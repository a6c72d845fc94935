/*
 * Edits the function (signal) text of one formboard wire in a modal dialog and returns it through
 * ResultFunction when saved. Save trims the input and, unless it is empty, checks each splice at
 * the wire's start and end against the other wires there and the splice's own function. The first
 * mismatch is shown in the warning panel and the dialog stays open.
 */
using System;
using System.Linq;
using System.Windows;
using IxdeLor.Models;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class EditWireFunctionDialog : Window
{
    private readonly FormboardWire _wire;
    private readonly FormboardViewModel _viewModel;

    public string ResultFunction { get; private set; } = string.Empty;

    public EditWireFunctionDialog(FormboardWire wire, FormboardViewModel viewModel)
    {
        InitializeComponent();
        _wire = wire;
        _viewModel = viewModel;

        WireIdText.Text = $"Wire: {wire.WireId}";
        FunctionBox.Text = wire.WireFunction;
        // Selecting the text before focusing lets typing replace the current function outright.
        FunctionBox.SelectAll();
        FunctionBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Empty input skips the conflict checks, so clearing a wire's function is always accepted.
        var newFunction = FunctionBox.Text?.Trim() ?? string.Empty;

        if (!string.IsNullOrEmpty(newFunction))
        {
            var conflictError = CheckSpliceConflicts(newFunction);
            if (conflictError != null)
            {
                ConflictText.Text = conflictError;
                ConflictWarning.Visibility = Visibility.Visible;
                return;
            }
        }

        ResultFunction = newFunction;
        // Setting DialogResult closes the dialog, so ResultFunction is assigned first and holds
        // the new value when the caller sees a true result.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private string? CheckSpliceConflicts(string newFunction)
    {
        // Check start splice
        if (_wire.StartSplice != null)
        {
            // The splice is taken from the view model by Id; if no match exists, that end is not
            // checked.
            var splice = _viewModel.Splices.FirstOrDefault(sp => sp.Id == _wire.StartSplice.Id);
            if (splice != null)
            {
                var conflict = CheckSpliceFunctionConflict(splice, newFunction);
                if (conflict != null) return conflict;
            }
        }

        // Check end splice
        if (_wire.EndSplice != null)
        {
            var splice = _viewModel.Splices.FirstOrDefault(sp => sp.Id == _wire.EndSplice.Id);
            if (splice != null)
            {
                var conflict = CheckSpliceFunctionConflict(splice, newFunction);
                if (conflict != null) return conflict;
            }
        }

        return null;
    }

    private string? CheckSpliceFunctionConflict(FormboardSplice splice, string newFunction)
    {
        // Check other wires at this splice
        var otherWires = _viewModel.Wires
            .Where(w => w.Id != _wire.Id && 
                       (splice.Connections.Any(c => c.WireId == w.Id) ||
                        (w.StartSplice?.Id == splice.Id) ||
                        (w.EndSplice?.Id == splice.Id)))
            .ToList();

        foreach (var otherWire in otherWires)
        {
            // Wires with no function never block. With another wire carrying "GND" and a new value
            // "12V", the message names "GND".
            if (!string.IsNullOrEmpty(otherWire.WireFunction) && 
                otherWire.WireFunction != newFunction)
            {
                return $"Cannot change signal to '{newFunction}' at splice '{splice.Designator}'. " +
                       $"Other wires at this splice have signal '{otherWire.WireFunction}'. " +
                       "All wires at a splice must carry the same signal.";
            }
        }

        // Check if splice itself has a function
        if (!string.IsNullOrEmpty(splice.SpliceFunction) && 
            splice.SpliceFunction != newFunction)
        {
            return $"Cannot change signal to '{newFunction}' at splice '{splice.Designator}' " +
                   $"which has signal '{splice.SpliceFunction}'. " +
                   "All wires at a splice must carry the same signal.";
        }

        return null;
    }
}
