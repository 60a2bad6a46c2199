/*
 * Serializable shapes for asset lists: AssetDisplayResponse holds an array of AssetDisplay entries
 * with a count, and UserProjectResponse holds an array of UserProject.
 */
using System;

/// <summary>
/// Represents a single item in an asset display item.
/// </summary>
[Serializable]
public class AssetDisplay
{
    public string project_id;
    public string project_name;
    public string url;
    public string user_name;
    public string textured_image_url;
    public string mesh_image_url;
}

[Serializable]
public class AssetDisplayResponse
{
    public AssetDisplay[] assets;
    public int count;
}

[Serializable]
public class UserProject : AssetDisplay
{
    /// <summary>
    /// Added on top of the inherited AssetDisplay fields.
    /// </summary>
    public string current_state;
}

[Serializable]
public class UserProjectResponse
{
    public UserProject[] projects;
}
