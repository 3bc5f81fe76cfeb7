// Stand-in for nopCommerce: Nop.Core.Infrastructure.INopFileProvider (file system access).
namespace Nop.Core.Infrastructure;

public partial interface INopFileProvider
{
    /// <summary>Whether the file exists.</summary>
    bool FileExists(string filePath);

    /// <summary>Maps a virtual path ("~/x") to a physical path under the application's base directory.</summary>
    string MapPath(string path);
}
