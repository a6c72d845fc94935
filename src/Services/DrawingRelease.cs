using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using IxdeLor.Models;

namespace IxdeLor.Services
{
    /// <summary>
    /// How much stands behind a sheet's numbers. This only changes how the
    /// result is presented.
    /// </summary>
    public enum DrawingStatus
    {
        /// <summary>Nothing behind it. Results are plainly watermarked DRAFT.</summary>
        Draft,
        /// <summary>Checked by a person but not signed off. PRELIMINARY.</summary>
        Preliminary,
        /// <summary>Signed off. Locked until it is explicitly unreleased.</summary>
        Released
    }

    /// <summary>
    /// The drawing-release workflow: status tokens, the approval stamp, the
    /// rendered watermark text, and the revision rule.
    /// DrawingRelease guards the STATUS of a single sheet: draft → preliminary
    /// → released, with revisions.
    /// </summary>
    public static class DrawingRelease
    {
        // ------------------------------------------------------------------
        // Watermark rendering — pure text work, shared by the canvas and print.
        // ------------------------------------------------------------------

        /// <summary>How light the watermark sits: faint.</summary>
        public const double WatermarkOpacity = 0.12;

        /// <summary>Diagonal, read bottom-left to top-right.</summary>
        public const double WatermarkAngle = -45;

        /// <summary>Stamp font, in sheet points (the title-block font).</summary>
        public const double StampFontSize = 9;
        public const double StampHeight = 14;
        public const double StampGap = 4;

        // ------------------------------------------------------------------
        // Status: one authority over the raw string on the sheet.
        // ------------------------------------------------------------------

        public static DrawingStatus Parse(string raw)
        {
            // A null, blank or unknown token parses as Draft. Case and surrounding whitespace are
            // ignored.
            return raw?.Trim().ToLowerInvariant() switch
            {
                "preliminary" => DrawingStatus.Preliminary,
                "released" => DrawingStatus.Released,
                _ => DrawingStatus.Draft
            };
        }

        /// <summary>The raw token for a status; null for Draft (the default).</summary>
        public static string? Raw(DrawingStatus status)
        {
            // Draft is stored as null, so Parse(Raw(s)) returns s for every status.
            return status switch
            {
                DrawingStatus.Preliminary => "preliminary",
                DrawingStatus.Released => "released",
                _ => null
            };
        }

        public static DrawingStatus StatusOf(FormboardSheet? sheet)
        {
            return sheet == null ? DrawingStatus.Draft : Parse(sheet.DrawingStatus);
        }

        public static bool IsReleased(FormboardSheet? sheet) => StatusOf(sheet) == DrawingStatus.Released;

        /// <summary>A released revision that a later revision of the drawing supersedes.</summary>
        public static bool IsSuperseded(FormboardSheet? sheet)
        {
            // IsReleased(null) is false, so sheet! is never reached with null. A
            // SupersededByRevision left on a non-released sheet is ignored.
            return IsReleased(sheet) && !string.IsNullOrWhiteSpace(sheet!.SupersededByRevision);
        }

        /// <summary>Released drawings do not change until a new revision is cut.</summary>
        public static bool IsLocked(FormboardSheet? sheet) => IsReleased(sheet);

        public static string DisplayName(DrawingStatus status)
        {
            return status switch
            {
                DrawingStatus.Preliminary => "Preliminary",
                DrawingStatus.Released => "Released",
                _ => "Draft"
            };
        }

        public static string DisplayName(FormboardSheet sheet)
        {
            return IsSuperseded(sheet) ? $"Superseded by Rev {sheet.SupersededByRevision}"
                                       : DisplayName(StatusOf(sheet));
        }

        /// <summary>
        /// The single word of the approved-drawing badge. A superseded release
        /// says SUPERSEDED: one badge, one reading, not two badges side by side.
        /// </summary>
        public static string Badge(FormboardSheet? sheet)
        {
            // This check must come before the status switch, because a superseded sheet is also
            // Released and would otherwise read RELEASED.
            if (IsSuperseded(sheet)) return "SUPERSEDED";
            return StatusOf(sheet) switch
            {
                DrawingStatus.Preliminary => "PRELIMINARY",
                DrawingStatus.Released => "RELEASED",
                _ => "",
            };
        }

        /// <summary>
        /// The badge's colour. Hex strings rather than System.Windows.Media
        /// types, so the pure logic does not reach into UI.
        ///
        /// Draft is transparent on purpose: a badge that always read DRAFT would
        /// be noise. Red for superseded.
        /// </summary>
        public static string BadgeColor(FormboardSheet? sheet)
        {
            if (IsSuperseded(sheet)) return "#FF3B30";
            return StatusOf(sheet) switch
            {
                DrawingStatus.Preliminary => "#D98E00",
                DrawingStatus.Released => "#2E9E4F",
                _ => "Transparent",
            };
        }

        /// <summary>
        /// The watermark text a sheet shows, or null when it shows none. Draft
        /// shows DRAFT, Preliminary shows PRELIMINARY, Released shows nothing
        /// (it carries the RELEASED stamp instead).
        ///
        /// A superseded revision always shows SUPERSEDED.
        /// </summary>
        public static string? WatermarkText(FormboardSheet? sheet)
        {
            if (sheet == null) return null;
            if (IsSuperseded(sheet)) return "SUPERSEDED";
            return StatusOf(sheet) switch
            {
                DrawingStatus.Draft => "DRAFT",
                DrawingStatus.Preliminary => "PRELIMINARY",
                _ => null,
            };
        }

        /// <summary>
        /// What the canvas shows: the SAME watermark text the print sheet
        /// carries, so a drawing of unknown quality is marked identically
        /// wherever it appears. Null when marks are hidden.
        /// </summary>
        public static string? CanvasWatermarkText(FormboardSheet? sheet, bool marksShown)
        {
            return marksShown ? WatermarkText(sheet) : null;
        }

        /// <summary>
        /// What a PRINT of this sheet carries. The status watermark is left
        /// out when the sheet's ShowStatusWatermarkInPrint is explicitly
        /// false, except that a superseded revision always prints its
        /// SUPERSEDED mark.
        /// </summary>
        public static string? PrintWatermarkText(FormboardSheet? sheet)
        {
            // ShowStatusWatermarkInPrint is tri-state. Only an explicit false suppresses the mark;
            // null means the status default, which is to print it.
            if (sheet != null && sheet.ShowStatusWatermarkInPrint == false
                && !IsSuperseded(sheet))
                return null;
            return WatermarkText(sheet);
        }

        /// <summary>
        /// What the print dialog's watermark checkbox controls: the status
        /// watermark for non-superseded sheets. null = the checkbox does not
        /// apply.
        /// </summary>
        public static string? OptionalPrintWatermark(FormboardSheet? sheet)
        {
            if (sheet == null || IsSuperseded(sheet)) return null;
            return WatermarkText(sheet);
        }

        /// <summary>
        /// Set the optional print watermark. false → the print carries
        /// none (the flag's explicit false); true → the status default
        /// (flag cleared). Returns whether anything changed.
        /// </summary>
        public static bool SetPrintWatermark(FormboardSheet? sheet, bool show)
        {
            // This does nothing for a null sheet, a superseded sheet, or a released sheet that is
            // not superseded, since none of these has an optional watermark.
            if (sheet == null || OptionalPrintWatermark(sheet) == null)
                return false;
            // The flag's effective value is shown unless it is explicitly false, so null and true
            // both read as shown. Example: flag null with show true is already in that state, so
            // nothing changes.
            if ((sheet.ShowStatusWatermarkInPrint != false) == show)
                return false;
            // Showing stores null, not true, so the sheet falls back to the status default instead
            // of pinning an explicit on.
            sheet.ShowStatusWatermarkInPrint = show ? null : false;
            return true;
        }

        /// <summary>
        /// The print-markup dialog's watermark checkbox, initialised from the
        /// sheet: disabled when the checkbox does not apply, else the optional
        /// checkbox with the text that WILL print → checked means it prints.
        /// </summary>
        public static void InitializePrintWatermarkBox(FormboardSheet? sheet,
            out string content, out bool enabled, out bool isChecked, out string tip)
        {
            var text = OptionalPrintWatermark(sheet);
            enabled = text != null;
            if (text != null)
            {
                content = "Include Drawing Status Watermark (" + text + ")";
                isChecked = sheet!.ShowStatusWatermarkInPrint != false;
                tip = "Prints the faint diagonal " + text + " across the sheet. "
                    + "Saved with this sheet; the same setting as Sheet Settings > Drawing Status.";
                return;
            }
            // For a superseded sheet the box is disabled but shown checked, because that mark
            // prints regardless.
            if (IsSuperseded(sheet))
            {
                content = "Include Drawing Status Watermark (SUPERSEDED)";
                isChecked = true;
                tip = "A superseded revision always prints its SUPERSEDED mark.";
                return;
            }
            content = "Include Drawing Status Watermark";
            isChecked = false;
            tip = sheet == null
                ? "No sheet is open."
                : "Released sheets have no watermark; they carry the RELEASED stamp above the title block.";
        }

        // ------------------------------------------------------------------
        // Transitions.
        // ------------------------------------------------------------------

        /// <summary>
        /// Move a sheet to a status. Moving to preliminary or draft clears the
        /// sign-off and any superseded mark.
        /// </summary>
        public static void SetStatus(FormboardSheet sheet, DrawingStatus status)
        {
            // For Draft this writes null, clearing the stored token.
            sheet.DrawingStatus = Raw(status);
            // Moving to Released through SetStatus keeps any existing sign-off and superseded
            // mark. Release is the path that stamps who and when.
            if (status != DrawingStatus.Released)
            {
                sheet.ReleasedBy = null;
                sheet.ReleasedAt = null;
                sheet.SupersededByRevision = null;
                sheet.SupersededAt = null;
            }
        }

        /// <summary>Open a released drawing for revision: back to draft, sign-off cleared.</summary>
        public static void ReopenAsDraft(FormboardSheet sheet) => SetStatus(sheet, DrawingStatus.Draft);

        /// <summary>
        /// "Reset to draft": back to draft status, sign-off and superseded
        /// mark cleared.
        /// </summary>
        public static void ResetToDraft(FormboardSheet sheet) => SetStatus(sheet, DrawingStatus.Draft);

        // ------------------------------------------------------------------
        // Title block access.
        // ------------------------------------------------------------------

        public static TitleBlockData? TitleBlockOf(FormboardSheet sheet)
        {
            // The schematic title block takes precedence over the formboard one when both exist.
            return sheet.SchematicData?.TitleBlockData ?? sheet.FormboardData?.TitleBlock;
        }

        /// <summary>The sheet's revision letter, defaulting to "A".</summary>
        public static string RevisionOf(FormboardSheet sheet)
        {
            var raw = TitleBlockOf(sheet)?.Revision?.Trim();
            // Upper-casing makes "b" and "B" the same revision for matching.
            return string.IsNullOrEmpty(raw) ? "A" : raw.ToUpperInvariant();
        }

        /// <summary>The title block's drawing number, trimmed (empty when unset).</summary>
        public static string DrawingNumberOf(FormboardSheet sheet)
        {
            return TitleBlockOf(sheet)?.DrawingNumber?.Trim() ?? "";
        }

        /// <summary>
        /// The drawing a sheet is a revision OF: drawing number and sheet number
        /// of its title block, so revising sheet 2 of a three-sheet set does not
        /// demote sheet 1. Falls back to the sheet names when the number is
        /// blank.
        /// </summary>
        public static string DrawingKey(FormboardSheet sheet)
        {
            var tb = TitleBlockOf(sheet);
            var number = tb?.DrawingNumber?.Trim();
            if (!string.IsNullOrEmpty(number))
            {
                // A blank sheet number counts as "1", so blank and "1" name the same drawing.
                // Example: number " h-100", sheet " 2" gives "H-100|2". The sheet number is not
                // upper-cased.
                var sheetNumber = string.IsNullOrWhiteSpace(tb!.SheetNumber) ? "1" : tb.SheetNumber.Trim();
                return $"{number.ToUpperInvariant()}|{sheetNumber}";
            }
            // The "name:" prefix keeps name-based keys from colliding with number-based ones.
            // Example: "Main Harness Rev B" gives "name:MAIN HARNESS".
            return "name:" + BaseName(sheet.Name).ToUpperInvariant();
        }

        /// <summary>
        /// The name with any revision suffix removed, so Rev 2 lines up with
        /// Rev 1 wherever a revision is matched by name.
        /// </summary>
        public static string BaseName(string name)
        {
            var raw = (name ?? "").Trim();
            // Strips a trailing "Rev B", "rev. 2", "(Revision C)" or "[rev 3]",
            // case-insensitively.
            var stripped = RevisionSuffix.Replace(raw, "").Trim();
            // If stripping leaves nothing, as with a name that is just "Rev A", the trimmed raw
            // name is kept so the key is not empty.
            return stripped.Length > 0 ? stripped : raw;
        }

        // ------------------------------------------------------------------
        // The stamp.
        // ------------------------------------------------------------------

        /// <summary>
        /// Release a sheet: mark it released, record who and when, clear any
        /// superseded mark, and write the revision table row in the title block.
        /// </summary>
        /// <remarks>
        /// The revision letter is taken from the title block and left alone:
        /// releasing always re-issues the CURRENT revision.
        /// </remarks>
        public static void Release(FormboardSheet sheet, string? releasedBy,
            string? description = null, DateTime? at = null)
        {
            var when = at ?? DateTime.Now;
            sheet.DrawingStatus = Raw(DrawingStatus.Released);
            // A blank name is stored as null, not as whitespace.
            sheet.ReleasedBy = string.IsNullOrWhiteSpace(releasedBy) ? null : releasedBy.Trim();
            sheet.ReleasedAt = when;
            sheet.SupersededByRevision = null;
            sheet.SupersededAt = null;

            var tb = TitleBlockOf(sheet);
            if (tb == null) return;

            var revision = RevisionOf(sheet);
            // Matches the row by trimmed, case-insensitive revision, so releasing the same
            // revision again updates its row instead of adding a duplicate.
            var entry = tb.Revisions.FirstOrDefault(
                r => string.Equals(r.Number?.Trim(), revision, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                entry = new RevisionEntry { Number = revision };
                tb.Revisions.Add(entry);
            }

            // The short date uses the current culture, so the stored text depends on the machine's
            // locale.
            entry.Date = when.ToString("d", CultureInfo.CurrentCulture);
            // An explicit description wins. Otherwise an existing one is kept, and only an empty
            // one gets the default. Count == 1 means this is the only row, which is the first
            // release.
            if (!string.IsNullOrWhiteSpace(description))
                entry.Description = description.Trim();
            else if (string.IsNullOrWhiteSpace(entry.Description))
                entry.Description = tb.Revisions.Count == 1 ? "Initial release" : "Released";
            // ApprovedBy is overwritten only when a releaser is named, so an anonymous re-release
            // keeps the earlier approver.
            if (!string.IsNullOrWhiteSpace(sheet.ReleasedBy))
                entry.ApprovedBy = sheet.ReleasedBy;
            // CheckedBy is copied from the title block once and never overwrites a value already
            // on the row.
            if (string.IsNullOrWhiteSpace(entry.CheckedBy))
                entry.CheckedBy = tb.CheckedBy ?? "";
        }

        /// <summary>
        /// Mark older released revisions of the same drawing as superseded by
        /// this one. Returns the sheets that were changed.
        /// </summary>
        public static List<FormboardSheet> SupersedeOlderReleases(Project project, FormboardSheet released)
        {
            var changed = new List<FormboardSheet>();
            // Only a released sheet can supersede others. Otherwise the list comes back empty.
            if (!IsReleased(released)) return changed;

            var key = DrawingKey(released);
            var rev = RevisionOf(released);
            foreach (var other in project.Sheets)
            {
                if (ReferenceEquals(other, released)) continue;
                // Only other released sheets of the same DrawingKey count. Any different revision
                // label is marked, and CompareRevisions is not consulted.
                if (!IsReleased(other) || DrawingKey(other) != key) continue;
                if (string.Equals(RevisionOf(other), rev, StringComparison.OrdinalIgnoreCase)) continue;

                other.SupersededByRevision = rev;
                // Falls back to now only if the new release carries no ReleasedAt. Release always
                // sets one.
                other.SupersededAt = released.ReleasedAt ?? DateTime.Now;
                changed.Add(other);
            }
            return changed;
        }

        /// <summary>Mark a released sheet as superseded by a later revision.</summary>
        public static void MarkSuperseded(FormboardSheet sheet, string byRevision, DateTime? at = null)
        {
            // This does nothing on an unreleased sheet or a blank revision. The label is stored
            // trimmed and upper-cased.
            if (!IsReleased(sheet) || string.IsNullOrWhiteSpace(byRevision)) return;
            sheet.SupersededByRevision = byRevision.Trim().ToUpperInvariant();
            sheet.SupersededAt = at ?? DateTime.Now;
        }

        /// <summary>Clear a superseded mark: the drawing is current again.</summary>
        public static void ClearSuperseded(FormboardSheet sheet)
        {
            sheet.SupersededByRevision = null;
            sheet.SupersededAt = null;
        }

        /// <summary>
        /// The current (released, not superseded) release of the drawing a
        /// sheet belongs to, or null when there is none.
        /// </summary>
        public static FormboardSheet? CurrentRelease(Project project, FormboardSheet sheet)
        {
            var key = DrawingKey(sheet);
            // This is the first match in sheet order. If several unsuperseded releases share a
            // key, the earliest listed wins.
            return project.Sheets.FirstOrDefault(
                s => IsReleased(s) && !IsSuperseded(s) && DrawingKey(s) == key);
        }

        /// <summary>
        /// Sheets grouped by the drawing they belong to. Grouping key is
        /// DrawingKey.
        /// </summary>
        public static IEnumerable<IGrouping<string, FormboardSheet>> Drawings(Project project)
        {
            // GroupBy keeps groups and members in first-appearance order.
            return project.Sheets.GroupBy(DrawingKey);
        }

        /// <summary>
        /// Compare two revision labels for ordering: negative when a comes
        /// before b. Two numeric revisions compare as numbers; otherwise
        /// shorter labels come first (A … Z before AA), then ordinal order.
        /// </summary>
        public static int CompareRevisions(string? a, string? b)
        {
            a = (a ?? "").Trim().ToUpperInvariant();
            b = (b ?? "").Trim().ToUpperInvariant();

            // The numeric path applies only when both labels parse, so "9" < "10". A mixed pair
            // such as "10" vs "A" falls to the length rule, and A comes first.
            if (int.TryParse(a, out var na) && int.TryParse(b, out var nb))
                return na.CompareTo(nb);
            // The length rule puts Z before AA. Equal lengths compare ordinally, so "2" < "A".
            if (a.Length != b.Length)
                return a.Length.CompareTo(b.Length);
            return string.CompareOrdinal(a, b);
        }

        // ------------------------------------------------------------------
        // New revision.
        // ------------------------------------------------------------------

        /// <summary>
        /// Clone the sheet into a new revision of the same drawing: next revision
        /// letter, back to draft, inserted after the source so the revision set
        /// stays grouped.
        /// </summary>
        public static FormboardSheet NewRevision(Project project, FormboardSheet source)
        {
            var next = RevisionLetters.Next(RevisionOf(source));
            var name = SheetImportService.UniqueSheetName(project, $"{BaseName(source.Name)} Rev {next}");

            var clone = SheetImportService.CloneSheet(source, name);
            // The clone copies the source's release state, so it is reset before use. Without a
            // title block the clone has no revision field and RevisionOf reports "A".
            ResetToDraft(clone);
            var tb = TitleBlockOf(clone);
            if (tb != null) tb.Revision = next;

            var index = project.Sheets.IndexOf(source);
            // If the source is not in the list, the clone is appended at the end.
            project.Sheets.Insert(index < 0 ? project.Sheets.Count : index + 1, clone);
            return clone;
        }

        // ------------------------------------------------------------------
        // Text renderers (pure).
        // ------------------------------------------------------------------

        /// <summary>The sheet footer line for a released sheet, or null.</summary>
        public static string? ReleasedSummary(FormboardSheet sheet)
        {
            if (!IsReleased(sheet)) return null;
            var who = string.IsNullOrWhiteSpace(sheet.ReleasedBy) ? "—" : sheet.ReleasedBy;
            var when = sheet.ReleasedAt?.ToString("g", CultureInfo.CurrentCulture) ?? "—";
            var text = $"Released by {who} on {when}";
            if (IsSuperseded(sheet))
            {
                // The superseded date is short-date only and is omitted when SupersededAt is null.
                var byWhen = sheet.SupersededAt?.ToString("d", CultureInfo.CurrentCulture);
                text += $". Superseded by Rev {sheet.SupersededByRevision}" +
                        (byWhen != null ? $" on {byWhen}" : "") + ".";
            }
            return text;
        }

        /// <summary>
        /// The watermark font size that makes the text roughly span the sheet
        /// diagonal, with a floor and a ceiling.
        /// </summary>
        public static double WatermarkFontSize(string text, double sheetWidth, double sheetHeight)
        {
            // Scales text to about 60% of the sheet diagonal, allowing roughly 0.68 em per glyph.
            // Example: on a 1000×700 sheet the diagonal is about 1220.7, and 60% of it is 732.4.
            // For DRAFT (5 glyphs) that gives 732.4 / 3.4 ≈ 215.4, which is under the cap of 0.6 ×
            // 700 = 420, so the size is 215.4. Math.Max(1, …) keeps empty text from dividing by
            // zero, and 12 is the floor.
            var diagonal = Math.Sqrt(sheetWidth * sheetWidth + sheetHeight * sheetHeight) * 0.6;
            var perGlyph = diagonal / (0.68 * Math.Max(1, text.Length));
            return Math.Max(12, Math.Min(perGlyph, Math.Min(sheetWidth, sheetHeight) * 0.6));
        }

        /// <summary>The stamp line: RELEASED, revision, date.</summary>
        public static string StampText(FormboardSheet sheet)
        {
            // An unreleased sheet has no ReleasedAt and shows today's date.
            var date = (sheet.ReleasedAt ?? DateTime.Now).ToString("d", CultureInfo.CurrentCulture);
            var stamp = $"RELEASED  REV {RevisionOf(sheet)}  {date}";
            return IsSuperseded(sheet) ? $"SUPERSEDED BY REV {sheet.SupersededByRevision}  ·  {stamp}" : stamp;
        }

        // ------------------------------------------------------------------
        // Internals.
        // ------------------------------------------------------------------

        private static readonly Regex RevisionSuffix = new(
            @"\s*[\(\[]?\s*\brev(?:ision)?(?:\.\s*|\s+|(?=\d|[A-Za-z]\b))[A-Za-z0-9]+\s*[\)\]]?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }

    /// <summary>
    /// Revision letters, engineering style: A, B, … Z, then AA, AB ….
    /// A plain digit sequence advances numerically.
    /// </summary>
    public static class RevisionLetters
    {
        public static string Next(string? current)
        {
            var raw = (current ?? "").Trim().ToUpperInvariant();
            if (raw.Length == 0) return "A";

            // A digit sequence advances numerically, for example "9" to "10". A label mixing
            // letters with other characters, such as "A1", restarts at "A".
            if (int.TryParse(raw, out var n)) return (n + 1).ToString();
            if (!raw.All(c => c is >= 'A' and <= 'Z')) return "A";

            var chars = raw.ToCharArray();
            // This carries from the right. A Z becomes A and the next letter left is bumped, so
            // "AZ" becomes "BA".
            for (var i = chars.Length - 1; i >= 0; i--)
            {
                if (chars[i] == 'Z') { chars[i] = 'A'; continue; }
                chars[i]++;
                return new string(chars);
            }
            // Every letter was Z, so the label grows by one: "ZZ" becomes "AAA".
            return "A" + new string(chars);
        }
    }
}
