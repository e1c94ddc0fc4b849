using System.IO.Compression;

namespace AppAnimation2d.Core;

/// <summary>
/// Instantánea del proyecto vivo: se serializa a un fichero temporal y se re-lee, para que el
/// exportador renderice sobre <i>datos</i> y no sobre el estado del editor en caliente. El
/// round-trip es el mismo camino que «guardar y recargar».
/// </summary>
public static class ProjectSnapshot
{
    public static async Task<AnimationProject> CopyAsync(AnimationProject project,
        CancellationToken cancellationToken = default)
    {
        var dir = Path.Combine(Path.GetTempPath(), "motloop-export");
        Directory.CreateDirectory(dir);
        // Each copy gets its own GUID name, so concurrent exports never share a file.
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".a2d");
        try
        {
            await ProjectFile.SaveAsync(project, path, cancellationToken);
            // Loading runs on the thread pool, so parsing does not occupy the caller's context.
            return await Task.Run(() => ProjectFile.LoadAsync(path, cancellationToken), cancellationToken);
        }
        finally
        {
            // Deletion runs in finally, so a failed save or load still removes the temporary file.
            File.Delete(path);
        }
    }
}
