using System.IO;
using System.Text;

namespace IxdeLor.Services;

/// <summary>
/// Crash-safe whole-file rewrites: the new contents go to a temporary sibling file first,
/// which is then moved over the target. Swap, don't write in place.
/// </summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string contents, Encoding? encoding = null)
    {
        // Sibling in the same folder so the move replaces the target whole. The default encoding
        // is UTF-8 without a byte-order mark.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, contents, encoding ?? new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }

    public static async System.Threading.Tasks.Task WriteAllTextAsync(string path, string contents, Encoding? encoding = null)
    {
        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, contents, encoding ?? new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }
}
