using System.Runtime.CompilerServices;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>The rules for a wire identifier.</summary>
/// <remarks>
/// A sheet may contain any number of wires, but each wire needs its own identifier.
/// Signal and function are descriptive labels and may be shared between wires.
/// A sheet with three W1s would be ambiguous everywhere it shows.
/// </remarks>
public static class WireIdentityPolicy
{
    /// <summary>
    /// Thread-static, so a restore on one thread never exempts edits made on another. It is a
    /// counter rather than a flag so that nested scopes work: the exemption lasts until the
    /// outermost scope is disposed.
    /// </summary>
    [ThreadStatic]
    private static int _restoreDepth;

    /// <summary>True while a project or template is rebuilding wires from saved state (on the current thread).</summary>
    internal static bool IsRestoring => _restoreDepth > 0;

    /// <summary>Comparison is case-insensitive; display is as entered.</summary>
    public static string Key(string? name) => (name ?? "").Trim().ToUpperInvariant();

    /// <summary>The next free W number on the sheet — the default when adding a wire.</summary>
    public static string NextNumber(IEnumerable<string> names)
    {
        // Names are compared by Key, so "w1" and " W1 " both count as taken. Gaps are reused: with
        // W1 and W3 on the sheet, the result is W2.
        var used = names.Select(Key).ToHashSet(StringComparer.Ordinal);
        var n = 1;
        while (used.Contains($"W{n}")) n++;
        return $"W{n}";
    }

    /// <summary>The next n free W numbers on the sheet, for seeding a batch.</summary>
    public static List<string> NextNumbers(IEnumerable<string> names, int count)
    {
        var used = names.Select(Key).ToHashSet(StringComparer.Ordinal);
        var list = new List<string>(count);
        var n = 1;
        while (list.Count < count)
        {
            // Adding each pick to used keeps the batch clear of existing names. For example, with
            // W2 taken and count 2, the result is W1 and W3.
            if (used.Add($"W{n}")) list.Add($"W{n}");
            n++;
        }
        return list;
    }

    /// <summary>Keep an entered name if it is free; append -2, -3… otherwise.</summary>
    public static string Unique(string preferred, IEnumerable<string> names)
    {
        // The names are materialised once because they are read twice below. An empty or blank
        // preference falls back to the next free W number.
        var existing = names.ToArray();
        var trimmed = (preferred ?? "").Trim();
        if (trimmed.Length == 0) return NextNumber(existing);
        var used = existing.Select(Key).ToHashSet(StringComparer.Ordinal);
        var candidate = trimmed;
        var n = 2;
        while (used.Contains(Key(candidate))) candidate = $"{trimmed}-{n++}";
        return candidate;
    }

    /// <summary>Why this name cannot be used on the sheet, or null when it can.</summary>
    public static string? Error(string name, Guid? excluding, IEnumerable<INamedHarnessWire> wires)
    {
        if (Key(name).Length == 0)
            return "Enter a wire number. Each wire needs its own number on this sheet.";
        // A null excluding lets every wire count, including one whose Id matches.
        if (wires.Any(w => (excluding is not { } id || w.Id != id) && Key(w.WireId) == Key(name)))
            return $"Wire number ‘{name.Trim()}’ is already used on this sheet. Choose another number. Signal and function names may be shared.";
        return null;
    }

    /// <summary>A rename of one existing wire.</summary>
    public static string? RenameError(INamedHarnessWire wire, string name, IEnumerable<INamedHarnessWire> wires)
        => Key(wire.WireId) == Key(name) ? null : Error(name, wire.Id, wires);

    /// <summary>
    /// Validates a whole-collection write (<c>Wires = …</c>) the way a per-property
    /// set is validated. A write is judged by what it <em>introduces</em>, not
    /// by what it contains: a wire that keeps the number it already had is let
    /// through, while a wire that is new or arrives renamed must not collide.
    /// </summary>
    public static string? IntroducedError(
        IEnumerable<INamedHarnessWire> before, IEnumerable<INamedHarnessWire> after)
    {
        // An id's existing name may already be old or duplicate: the write may be
        // carrying the repair of a hand-edited or migrated sheet, and holding it to
        // the guarantee before it has had a chance to make it true would undo the
        // repair. An id that is new, or that arrives renamed, is still validated.
        var current = before.GroupBy(w => w.Id).ToDictionary(g => g.Key, g => Key(g.First().WireId));
        // Collisions are checked against the collection as it will be after the write, not as it
        // was before.
        var target = after.ToArray();
        foreach (var wire in target)
        {
            // An unchanged number is let through even if it duplicates another wire, so a write
            // can carry a partial repair.
            if (current.TryGetValue(wire.Id, out var previous) && previous == Key(wire.WireId)) continue;
            if (Error(wire.WireId, wire.Id, target) is { } message) return message;
        }
        return null;
    }

    /// <summary>
    /// One replacement for every wire that must be renumbered to restore the invariant.
    /// Keys are Wire.Id (hand-edited or migrated sheets can hold two wires with
    /// the same number).
    /// </summary>
    public static Dictionary<Guid, string> Repairs(IEnumerable<INamedHarnessWire> wires)
    {
        var list = wires.ToArray();
        // Raw names are used here, duplicates included, so a replacement never reuses any number
        // already present, including ones on wires not yet visited.
        var taken = list.Select(w => w.WireId).ToList();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var replacements = new Dictionary<Guid, string>();
        foreach (var wire in list)
        {
            // The first wire holding a number keeps it; later duplicates and blank numbers are
            // renumbered. For example, W1, w1 and a blank become W1, w1-2 and W2.
            if (Key(wire.WireId).Length > 0 && seen.Add(Key(wire.WireId))) continue;
            var replacement = Unique(wire.WireId, taken);
            // Each replacement counts as taken, so two repairs in one pass can never receive the
            // same name.
            taken.Add(replacement);
            seen.Add(Key(replacement));
            replacements[wire.Id] = replacement;
        }
        return replacements;
    }

    /// <summary>A sheet's wires, whichever family holds them — never null, so callers need no null guard.</summary>
    public static IEnumerable<INamedHarnessWire> Wires(this FormboardSheet sheet)
        => sheet.SheetType == SheetType.Schematic
            ? sheet.SchematicData?.Wires.Cast<INamedHarnessWire>() ?? Array.Empty<INamedHarnessWire>()
            : sheet.FormboardData?.Wires.Cast<INamedHarnessWire>() ?? Array.Empty<INamedHarnessWire>();

    /// <summary>Opens a restore scope for the current thread; dispose it when loading persisted sheets is done.</summary>
    public static IDisposable RestoreScope()
    {
        // Dispose the scope on the same thread, because the counter is per thread.
        _restoreDepth++;
        return new Scope();
    }

    /// <summary>Held weakly, so a wire removed from every collection is not pinned here.</summary>
    private static readonly ConditionalWeakTable<INamedHarnessWire, Guard> Guards = new();

    /// <summary>
    /// The guard stores a delegate, so each check sees the collection's current contents rather
    /// than a snapshot.
    /// </summary>
    private sealed record Guard(Func<IEnumerable<INamedHarnessWire>> Wires);

    /// <summary>
    /// Binds a wire to its collection so the direct <c>WireId</c> setter enforces the
    /// rule as well as <see cref="HarnessWireCollection{T}"/> does. Wires outside any
    /// collection stay free, and restores are exempt: a project may
    /// legitimately hold two wires with the same number.
    /// </summary>
    internal static void Attach(INamedHarnessWire wire, Func<IEnumerable<INamedHarnessWire>> wires)
    {
        // ConditionalWeakTable.Add throws if the key is already present, so any earlier binding is
        // removed first.
        Guards.Remove(wire);
        Guards.Add(wire, new Guard(wires));
    }

    internal static void Detach(INamedHarnessWire wire) => Guards.Remove(wire);

    /// <summary>Throws <see cref="WireIdentityException" /> if renaming <paramref name="wire" /> to <paramref name="value" /> would breach the invariant.</summary>
    public static void ValidateChange(INamedHarnessWire wire, string value)
    {
        // A wire outside every collection, or one changed during a restore, is not checked.
        if (IsRestoring || !Guards.TryGetValue(wire, out var guard)) return;
        if (RenameError(wire, value, guard.Wires()) is { } message) throw new WireIdentityException(message);
    }

    private sealed class Scope : IDisposable
    {
        public void Dispose() => _restoreDepth--;
    }
}

/// <summary>Holds the sheet's wire-number invariant at the single point every wire add/replace passes through.</summary>
public sealed class HarnessWireCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>
    where T : class, INamedHarnessWire
{
    /// <summary>The list a refused item is removed from when it is not already in this collection.</summary>
    public Func<IList<T>>? Backing { get; set; }

    protected override void InsertItem(int index, T item)
    {
        if (!WireIdentityPolicy.IsRestoring)
        {
            var duplicate = WireIdentityPolicy.Error(item.WireId, null, this);
            if (duplicate is not null)
            {
                // A refused item is also removed from the Backing list, unless this same instance
                // is already in this collection.
                if (!this.Any(w => ReferenceEquals(w, item))) Backing?.Invoke().Remove(item);
                throw new WireIdentityException(duplicate);
            }
        }
        base.InsertItem(index, item);
        // The binding is made only after the insert succeeds, so a refused item is never bound.
        WireIdentityPolicy.Attach(item, () => this);
    }

    protected override void SetItem(int index, T item)
    {
        if (!WireIdentityPolicy.IsRestoring)
        {
            // A replacement is judged as a whole-collection write. Swapping in a wire that keeps
            // its Id and number passes even on a sheet that already holds duplicates.
            var rejection = WireIdentityPolicy.IntroducedError(this,
                this.Select((w, i) => i == index ? item : w));
            if (rejection is not null) throw new WireIdentityException(rejection);
        }
        // The outgoing wire is unbound first. If the same instance is put back, the Attach below
        // binds it again.
        WireIdentityPolicy.Detach(this[index]);
        base.SetItem(index, item);
        WireIdentityPolicy.Attach(item, () => this);
    }

    protected override void RemoveItem(int index)
    {
        WireIdentityPolicy.Detach(this[index]);
        base.RemoveItem(index);
    }

    protected override void ClearItems()
    {
        foreach (var item in this) WireIdentityPolicy.Detach(item);
        base.ClearItems();
    }
}
