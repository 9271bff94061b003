/*
 * Writes bytes to a path by writing a uniquely named, dot-prefixed temporary file in the same
 * directory and then moving it over the destination, returning false instead of throwing.
 */
using System.IO;

namespace RetailManager.Desktop.Licensing;

internal static class AtomicFile
{
    public static bool TryWrite(string destination, byte[] bytes)
    {
        var directory = Path.GetDirectoryName(destination);
        if (string.IsNullOrWhiteSpace(directory)) return false;
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(
            directory,
            "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, destination, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Also runs after a successful move, when the temporary file no longer exists; cleanup
            // errors are swallowed.
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
        }
    }
}
