// Stand-in for nopCommerce: Nop.Core.Infrastructure.NopFileProvider (physical files under AppContext.BaseDirectory).
namespace Nop.Core.Infrastructure;

public partial class NopFileProvider : INopFileProvider
{
    /// <summary>
    /// The root defaults to AppContext.BaseDirectory here; nopCommerce's provider roots it at the
    /// web host's content root.
    /// </summary>
    public NopFileProvider(string rootPath = null)
    {
        RootPath = rootPath ?? AppContext.BaseDirectory;
    }

    /// <summary>Physical directory that "~/" maps to.</summary>
    public string RootPath { get; }

    public virtual bool FileExists(string filePath)
    {
        return File.Exists(filePath);
    }

    public virtual string MapPath(string path)
    {
        path = (path ?? string.Empty).Replace("~/", string.Empty).TrimStart('/');

        var pathEnding = path.EndsWith('/') ? Path.DirectorySeparatorChar.ToString() : string.Empty;

        return Path.Combine(RootPath, path.Replace('/', Path.DirectorySeparatorChar)) + pathEnding;
    }
}
