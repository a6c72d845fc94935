using System.Linq;
using Newtonsoft.Json;

namespace IxdeLor.Services
{
    /// <summary>
    /// Everything a project's card says about the project, and no more.
    ///
    /// It is a separate type from <see cref="IxdeLor.Models.Project"/> on purpose: holding
    /// a whole project just to show a few numbers would load the thing the card exists to avoid.
    /// </summary>
    public class ProjectCardSummary
    {
        public int Connectors { get; set; }
        public int Wires { get; set; }
        public int Sheets { get; set; }
        public string Revision { get; set; } = "";

        /// <summary>
        /// Derived text is not stored. It is rebuilt from the counts after loading.
        /// </summary>
        [JsonIgnore]
        public string Counts =>
            string.Join(" · " ,
                $"{Connectors} {(Connectors == 1 ? "connector" : "connectors")}",
                $"{Wires} {(Wires == 1 ? "wire" : "wires")}",
                $"{Sheets} {(Sheets == 1 ? "sheet" : "sheets")}");

        /// <summary>
        /// Null when blank, so a card can leave the line out; " B " becomes "Rev B".
        /// </summary>
        [JsonIgnore]
        public string RevisionLabel =>
            string.IsNullOrWhiteSpace(Revision) ? null : "Rev " + Revision.Trim();

        /// <summary>
        /// Reads a loaded project. Formboard sheets give their nodes and wires; a project
        /// without any formboard sheet gives its schematic symbols and wires instead.
        /// </summary>
        public static ProjectCardSummary From(IxdeLor.Models.Project project)
        {
            // A project with no sheet list counts as having no sheets.
            var sheets = project.Sheets ?? new System.Collections.Generic.List<IxdeLor.Models.FormboardSheet>();
            var formboards = sheets.Where(s => s.SheetType == IxdeLor.Models.SheetType.Formboard).ToList();

            int connectors = 0, wires = 0;
            // If any formboard sheet exists, only formboard nodes and wires are counted, and
            // schematic data on other sheets is ignored. Otherwise every sheet's schematic symbols
            // and wires are counted.
            if (formboards.Count > 0)
            {
                foreach (var sheet in formboards)
                {
                    connectors += sheet.FormboardData?.Nodes?.Count ?? 0;
                    wires += sheet.FormboardData?.Wires?.Count ?? 0;
                }
            }
            else
            {
                foreach (var sheet in sheets)
                {
                    connectors += sheet.SchematicData?.Symbols?.Count ?? 0;
                    wires += sheet.SchematicData?.Wires?.Count ?? 0;
                }
            }

            // The revision comes from the active sheet, else the first sheet. Only a schematic
            // sheet reads its schematic title block; any other type reads the formboard one.
            var title = project.ActiveSheet ?? sheets.FirstOrDefault();
            string revision = title?.SheetType == IxdeLor.Models.SheetType.Schematic
                ? title.SchematicData?.TitleBlockData?.Revision
                : title?.FormboardData?.TitleBlock?.Revision;

            // Sheets is at least 1, so an empty project still reads "1 sheet". A missing revision
            // is stored as "".
            return new ProjectCardSummary
            {
                Connectors = connectors,
                Wires = wires,
                Sheets = System.Math.Max(sheets.Count, 1),
                Revision = revision ?? "",
            };
        }
    }

    /// <summary>
    /// Short text for a project's card: where the project lives and when it was last changed.
    ///
    /// A card that wants to say <i>OneDrive › Projects</i> does not have to parse a path
    /// to do it.
    /// </summary>
    public static class ProjectCardText
    {
        /// <summary>
        /// A short name for a folder: its cloud drive, the temporary folder, the folder under
        /// the user's home, or the drive or share, followed by the folder's own name.
        /// </summary>
        public static string Location(string folder, string home = null)
        {
            // Passing a home folder keeps the result independent of the current user.
            if (home == null)
            {
                home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            }

            // Trailing separators are trimmed so the last segment is the folder's own name. Empty
            // or separator-only input gives "".
            folder = (folder ?? "").TrimEnd('\\', '/');
            if (folder.Length == 0)
            {
                return "";
            }

            // After the trim the path ends in a non-separator, so parts always has at least one
            // entry. Doubled and leading separators yield no empty segments.
            var parts = folder.Split(new[] { '\\', '/' }, System.StringSplitOptions.RemoveEmptyEntries);
            string last = parts[parts.Length - 1];

            // This avoids "Dropbox › Dropbox" when the folder is the drive's own root.
            string Joined(string root) =>
                string.Equals(root, last, System.StringComparison.OrdinalIgnoreCase)
                    ? root
                    : root + " › " + last;

            // A cloud drive is only recognisable by name, and it may sit anywhere in the path,
            // so every segment is checked, not only the last one.
            foreach (var p in parts)
            {
                // A prefix match, because the OneDrive folder name can carry a suffix.
                if (p.StartsWith("OneDrive", System.StringComparison.OrdinalIgnoreCase))
                    return Joined("OneDrive");
                if (p.Equals("Dropbox", System.StringComparison.OrdinalIgnoreCase))
                    return Joined("Dropbox");
                if (p.Equals("Google Drive", System.StringComparison.OrdinalIgnoreCase) ||
                    p.Equals("My Drive", System.StringComparison.OrdinalIgnoreCase))
                    return Joined("Google Drive");
            }

            // Cloud folders are checked before temp and home, since they usually sit under home.
            // Temp comes before home because on Windows the temp folder is normally under the user
            // profile.
            string temp = System.IO.Path.GetTempPath().TrimEnd('\\', '/');
            if (temp.Length > 0 && folder.StartsWith(temp, System.StringComparison.OrdinalIgnoreCase))
            {
                return "Temporary folder";
            }

            home = home.TrimEnd('\\', '/');
            // The separator check keeps home "C:\Users\x" from claiming "C:\Users\xy".
            if (home.Length > 0 && folder.StartsWith(home, System.StringComparison.OrdinalIgnoreCase)
                && (folder.Length == home.Length || folder[home.Length] == '\\' || folder[home.Length] == '/'))
            {
                var below = folder.Substring(home.Length).Split(new[] { '\\', '/' }, System.StringSplitOptions.RemoveEmptyEntries);
                // home\Documents\Boards gives "Documents › Boards". Home itself gives "Home".
                return below.Length > 0 ? Joined(below[0]) : "Home";
            }

            // A UNC path \\server\share splits into server, share. The share alone shows just the
            // server; anything deeper shows "server › last".
            if (folder.StartsWith(@"\\", System.StringComparison.Ordinal))
            {
                // A network share is named by its server.
                return parts.Length > 2 ? Joined(parts[0]) : parts[0];
            }

            // A lone component is a drive's root, shown the way a drive root reports itself.
            return parts.Length == 1 ? parts[0] + @"\" : Joined(parts[0]);
        }

        /// <summary>
        /// Today, Yesterday, a few days ago, then the date. Relative only when it is recent,
        /// because a "3 months ago" label hides which of two similar projects is wanted.
        /// </summary>
        public static string RelativeDate(System.DateTime date, System.DateTime? now = null)
        {
            // Calendar days, not elapsed hours: 23:59 yesterday and 00:01 today are one day apart.
            var today = (now ?? System.DateTime.Now).Date;
            int days = (today - date.Date).Days;

            if (days == 0) return "Today";
            if (days == 1) return "Yesterday";
            // Future dates (negative days) and dates 7 or more days back show the date itself.
            // Invariant culture keeps English month abbreviations. The year appears only when it
            // differs from today's.
            if (days >= 2 && days <= 6) return $"{days} days ago";
            return date.ToString(date.Year == today.Year ? "MMM d" : "MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
