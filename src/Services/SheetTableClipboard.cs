using System;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// The copied sheet table, shared by both canvases so a table copied on one sheet pastes on any
/// other. Each paste gets its own copy.
/// </summary>
public static class SheetTableClipboard
{
    private const double PasteStep = 20;

    private static SheetTable? _table;
    private static Guid? _sheetId;
    private static Point2D _position;
    private static int _pastes;

    public static bool HasTable => _table != null;

    public static void Set(SheetTable table, Guid? sheetId, Point2D position)
    {
        _table = table.Clone();
        _sheetId = sheetId;
        _position = position;
        _pastes = 0;
    }

    public static void Clear()
    {
        _table = null;
        _sheetId = null;
        _pastes = 0;
    }

    /// <summary>
    /// A copy to paste on <paramref name="sheetId"/>. On its own sheet each paste steps down and
    /// right so copies do not cover each other; elsewhere it lands where it was copied from. A
    /// bill of materials keeps listing the sheet it was copied from.
    /// </summary>
    public static SheetTable? ForPaste(Guid? sheetId, out Point2D position)
    {
        position = _position;
        if (_table == null) return null;
        var copy = _table.Clone();
        if (sheetId == _sheetId)
        {
            _pastes++;
            position = new Point2D(_position.X + PasteStep * _pastes, _position.Y + PasteStep * _pastes);
        }
        else if (BomSheetTable.IsBom(copy) && copy.BomSheetId == null && _sheetId != null)
        {
            copy.BomSheetId = _sheetId;
        }
        return copy;
    }
}
