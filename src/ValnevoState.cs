/// <summary>
/// Holds the ids and urls of the project, image, mesh and texture cached for the window's pages;
/// each may be null, and ClearCache resets all eight to null.
/// </summary>
public class ValnevoState
{
    public string? CachedProjectId { get; set; }
    public string? CachedProjectName { get; set; }

    public string? CachedImageId { get; set; }
    public string? CachedImageUrl { get; set; }

    public string? CachedMeshId { get; set; }
    public string? CachedMeshUrl { get; set; }

    public string? CachedTextureId { get; set; }
    public string? CachedTextureUrl { get; set; }

    public void ClearCache()
    {
        CachedProjectId = null;
        CachedProjectName = null;
        CachedImageId = null;
        CachedImageUrl = null;
        CachedMeshId = null;
        CachedMeshUrl = null;
        CachedTextureId = null;
        CachedTextureUrl = null;
    }
}
