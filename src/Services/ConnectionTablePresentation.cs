/*
 * Links a connection table to the node, splice or loose end that owns it and keeps the footer's
 * designator, part number and function in step between the two. Create derives the table id from
 * the owner and copies the board's defaults, and Place records where the table sits relative to
 * its owner. Owner resolves the owner from the ids stored on the table. Read and RefreshMetadata
 * pull the footer into the table, while Apply pushes an edited footer back to the owner and to
 * every table resolving to it. ValidateDesignator checks an inline edit beforehand.
 */
namespace IxdeLor.Services
{
    using System;
    using System.Linq;
    using IxdeLor.Models;

    /// <summary>
    /// Text takes the designator and the function, or the part number when the function is blank,
    /// and drops whichever part is blank.
    /// </summary>
    public readonly record struct ConnectionTableFooter(string Designator, string PartNumber, string Function)
    {
        /// <summary>Blank-safe: "A - 16SLP-4D" / "A" / "16SLP-4D" — never a leading or doubled separator.</summary>
        public string Text => string.Join(" - ", new[] { Designator, string.IsNullOrWhiteSpace(Function) ? PartNumber : Function }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    public static class ConnectionTablePresentation
    {
        public static Guid TableId(Guid ownerId)
        {
            // The id is deterministic: the same owner always yields the same table id, and
            // applying the same XOR again returns the owner's id.
            byte[] b = ownerId.ToByteArray();
            b[0] ^= 0xA5; b[1] ^= 0x5A; b[2] ^= 0xC3; b[3] ^= 0x3C;
            return new Guid(b);
        }

        public static ConnectionTable Create(FormboardData board, FormboardNode? node = null, FormboardSplice? splice = null, FormboardLooseEnd? loose = null)
        {
            // A node wins over a splice and a splice over a loose end; with none given, the method
            // throws.
            Guid ownerId = node?.Id ?? splice?.Id ?? loose?.Id ?? throw new ArgumentException("A table needs an owner.");
            var t = new ConnectionTable
            {
                Id = TableId(ownerId),
                ConnectorId = node?.Id ?? Guid.Empty,
                SpliceId = splice?.Id,
                LooseEndId = loose?.Id,
                FontFamily = board.ConnectionTableFont,
                // The board's current scale, so a new table starts at the size the user is already using.
                Scale = board.DefaultTableScale,
                ShowPinNumber = board.ConnectionTableShowPinColumn,
                ShowDestination = board.ConnectionTableShowDestinationColumn,
                ShowWireNumber = board.ConnectionTableShowWireColumn,
                ShowWireColor = board.ConnectionTableShowColorColumn,
                ShowWireGauge = board.ConnectionTableShowGaugeColumn,
                ShowFunction = board.ConnectionTableShowFunctionColumn,
                ShowLength = board.ConnectionTableShowLengthColumn,
                ShowUnconnectedPins = node?.ShowUnconnectedPins ?? false
            };
            // This stores the owner's footer on the table, which Read falls back on whenever the
            // owner can't be resolved.
            RefreshMetadata(board, t);
            return t;
        }

        public static void Place(FormboardData board, ConnectionTable table, Point2D center)
        {
            table.Position = center;
            object? owner = Owner(board, table);
            switch(owner)
            {
                case FormboardNode node:
                    // A node's offset is measured from its resolved label centre and a splice's
                    // from its position: a centre of (100, 50) and an anchor of (80, 40) store
                    // (20, 10). A loose end only has its table switched on.
                    var anchor = HarnessNodeGeometry.Resolve(node).LabelCenter;
                    node.TableOffset = new Size2D(center.X - anchor.X, center.Y - anchor.Y);
                    node.ShowConnectionTable = true;
                    break;
                case FormboardSplice splice:
                    splice.TableOffset = new Size2D(center.X - splice.Position.X, center.Y - splice.Position.Y);
                    splice.ShowConnectionTable = true;
                    break;
                case FormboardLooseEnd loose: loose.ShowConnectionTable = true; break;
            }
        }

        internal static object? Owner(FormboardData board, ConnectionTable table)
        {
            // The lookup order is splice id, then loose-end id, then connector id; a splice or
            // loose-end id that matches nothing returns null without trying the others.
            if(table.SpliceId is { } sid)
            {
                return board.Splices.FirstOrDefault(s => s.Id == sid);
            }

            if(table.LooseEndId is { } leid)
            {
                return board.LooseEnds.FirstOrDefault(e => e.Id == leid);
            }

            var n = board.Nodes.FirstOrDefault(n => n.Id == table.ConnectorId);
            // Designator matching is a fallback used only for tables with an empty connector id
            // and a non-empty stored designator.
            return n ?? (table.ConnectorId == Guid.Empty && !string.IsNullOrEmpty(table.ConnectorDesignator) ? board.Nodes.FirstOrDefault(n => n.Designator == table.ConnectorDesignator) : null);
        }

        /// <summary>
        /// When no owner resolves, the footer comes from the fields last stored on the table.
        /// </summary>
        public static ConnectionTableFooter Read(FormboardData board, ConnectionTable table) => Owner(board, table) switch
        {
            FormboardNode node => new(node.Designator, node.EffectivePartNumber, node.Function),
            FormboardSplice splice => new(splice.Designator, splice.PartNumber, splice.SpliceFunction),
            FormboardLooseEnd loose => new(loose.Designator, loose.PartNumber, loose.Function),
            _ => new(table.ConnectorDesignator, table.ConnectorPartNumber, table.ConnectorFunction)
        };

        public static void RefreshMetadata(FormboardData board, ConnectionTable table) => SetMetadata(table, Read(board, table));

        private static void SetMetadata(ConnectionTable table, ConnectionTableFooter footer)
        {
            table.ConnectorDesignator = footer.Designator;
            table.ConnectorPartNumber = footer.PartNumber;
            table.ConnectorFunction = footer.Function;
        }

        public static void Apply(FormboardData board, ConnectionTable table, ConnectionTableFooter footer)
        {
            object? owner = Owner(board, table);
            switch(owner)
            {
                case FormboardNode node:
                    node.Designator = footer.Designator;
                    // The override is cleared when the edited part number equals the connector's
                    // own, so an override is only kept when it differs.
                    node.PartNumberOverride = footer.PartNumber == node.Connector?.PartNumber ? null : footer.PartNumber;
                    node.Function = footer.Function;
                    break;
                case FormboardSplice splice:
                    splice.Designator = footer.Designator;
                    splice.PartNumber = footer.PartNumber;
                    splice.SpliceFunction = footer.Function;
                    break;
                case FormboardLooseEnd loose:
                    loose.Designator = footer.Designator;
                    loose.PartNumber = footer.PartNumber;
                    loose.Function = footer.Function;
                    break;
            }

            // Other tables are matched by resolving each one's owner and comparing by reference,
            // so tables of other owners keep their text; with no owner, only this table changes.
            SetMetadata(table, footer);
            // Every table of the same owner must show the same text at once.
            if(owner != null)
            {
                foreach(var other in board.ConnectionTables.Where(t => Owner(board, t) == owner))
                {
                    SetMetadata(other, footer);
                }
            }
        }

        /// <summary>The inline-edit rule for designators: unique across nodes, splices and loose ends, case-insensitively. Null when the proposed text is acceptable.</summary>
        public static string? ValidateDesignator(FormboardData board, ConnectionTable table, string value)
        {
            // Empty input is accepted here and never reported as a conflict.
            if(string.IsNullOrEmpty(value))
            {
                return null;
            }

            // The owner's trimmed designator is compared ordinally, while the search against other
            // items ignores case. With owner "J1" and another node "j2", entering "J2" is a
            // conflict but "J1" passes.
            if(string.Equals(Read(board, table).Designator.Trim(), value, StringComparison.Ordinal))
            {
                return null; // Unchanged: re-validating the committed value must not trip over the owner's own name.
            }

            object? owner = Owner(board, table);
            // The owner itself is left out of each of the three searches, so only other nodes,
            // splices and loose ends can clash.
            return board.Nodes.Any(n => n != owner && string.Equals(n.Designator, value, StringComparison.OrdinalIgnoreCase))
                || board.Splices.Any(s => s != owner && string.Equals(s.Designator, value, StringComparison.OrdinalIgnoreCase))
                || board.LooseEnds.Any(e => e != owner && string.Equals(e.Designator, value, StringComparison.OrdinalIgnoreCase))
                ? "Designator '" + value + "' is already in use." : null;
        }
    }
}
