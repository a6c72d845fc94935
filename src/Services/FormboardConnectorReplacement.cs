using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Pin-complete connector replacement.
/// Cavity cartridge swaps must preserve every node pin that something is
/// actually joined to. Identity first (the pin Id survives an image swap),
/// cavity number as fallback; anything unmatched is refused up front rather
/// than silently nulling its wire ends.
/// </summary>
public static class FormboardConnectorReplacement
{
    /// <summary>
    /// Identity match comes first, then the trimmed number compared without regard to case. Two
    /// null numbers count as equal.
    /// </summary>
    private static ConnectorPin? Match(Connector replacement, ConnectorPin pin)
        => replacement.Pins.FirstOrDefault(p => p.Id == pin.Id)
            ?? replacement.Pins.FirstOrDefault(p => string.Equals(p.Number?.Trim(), pin.Number?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A wire with both ends on this node contributes two pins. Ends without a pin are dropped.
    /// </summary>
    private static IEnumerable<ConnectorPin> ConnectedPins(FormboardData board, FormboardNode node)
        => board.Wires.SelectMany(w => new[]
        {
            w.StartNode?.Id == node.Id ? w.StartPin : null,
            w.EndNode?.Id == node.Id ? w.EndPin : null
        }).OfType<ConnectorPin>();

    /// <summary>Returns the numbers of connected pins the replacement cannot match, else null.</summary>
    public static string? Validate(FormboardData board, FormboardNode node, Connector replacement)
    {
        // Distinct lists a pin shared by several wires only once.
        var unmatched = ConnectedPins(board, node)
            .Where(p => Match(replacement, p) == null)
            .Select(p => p.Number)
            .Distinct()
            .ToArray();
        return unmatched.Length == 0
            ? null
            : $"The selected connector is missing connected pin(s): {string.Join(", ", unmatched)}. Choose a connector with matching cavity numbers.";
    }

    public static void Apply(FormboardData board, FormboardNode node, Connector replacement)
    {
        var refusal = Validate(board, node, replacement);
        // The check runs before any change, so a refusal leaves the node and its wires untouched.
        if (refusal != null) throw new InvalidOperationException(refusal);

        // Taken before the connector changes; the table offset is corrected by how far this anchor
        // moves.
        var oldAnchor = HarnessNodeGeometry.Resolve(node).LabelCenter;
        // Read from the old connector and images, which are replaced below.
        var wasTableOnly = !node.ShowBody && !board.ShowWires &&
            node.Connector?.HasAnyImage != true && (node.ImageOverrideData is not { Length: > 0 });

        node.Connector = HarnessSnapshot.Copy(replacement);
        node.PartNumberOverride = null;
        node.TemplateId = null;
        node.ImageOverrideData = null;
        node.DisplaySize = null;
        node.DisplaySizeKey = null;
        node.SelectedViewType = node.Connector.GetDefaultViewType();
        node.ShowBody = true;

        foreach (var wire in board.Wires)
        {
            if (wire.StartNode?.Id == node.Id)
            {
                // Points wire ends that hold another object with this Id at this node instance.
                wire.StartNode = node;
                if (wire.StartPin != null) wire.StartPin = Match(node.Connector, wire.StartPin);
            }
            if (wire.EndNode?.Id == node.Id)
            {
                wire.EndNode = node;
                if (wire.EndPin != null) wire.EndPin = Match(node.Connector, wire.EndPin);
            }
        }

        var size = HarnessNodeGeometry.Resolve(node);
        if (wasTableOnly)
        {
            var table = board.ConnectionTables.FirstOrDefault(t => t.ConnectorId == node.Id);
            if (table != null)
            {
                // The restored image lands on the frozen marker; push it clear of the re-anchored table
                // (the same frozen rule as insertion) before recomputing the label point.
                var tableSize = ConnectionTableLayout.Measure(board, table);
                // Example: a table at Y 100, table height 40 and node height 30 give a marker Y of
                // 100 + 20 + 15 + 12 = 147.
                var tableMarker = new Point2D(table.Position.X, table.Position.Y + tableSize.Height / 2 + size.Height / 2 + 12);
                // Shifts the node so its label center lands exactly on the marker.
                node.Position = new Point2D(node.Position.X + tableMarker.X - size.LabelCenter.X,
                    node.Position.Y + tableMarker.Y - size.LabelCenter.Y);
                // The position changed, so the geometry is resolved again.
                size = HarnessNodeGeometry.Resolve(node);
            }
        }

        var newAnchor = size.LabelCenter;
        // Offset the table by the anchor shift so the table and label stay put.
        node.TableOffset = new Size2D(node.TableOffset.Width + oldAnchor.X - newAnchor.X,
            node.TableOffset.Height + oldAnchor.Y - newAnchor.Y);
        foreach (var table in board.ConnectionTables.Where(t => t.ConnectorId == node.Id))
            ConnectionTablePresentation.RefreshMetadata(board, table);
    }
}
