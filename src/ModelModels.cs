/*
 * Serializable shapes for finished models: texture info embeds its mesh record, and a project's
 * model list gives image, mesh and texture ids with a preview URL.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class GetTextureInfo
{
    public GetMeshInfo mesh_info;
    public string texture_id;
    public string texture_url;
}

[Serializable]
public class BasicModelInfo
{
    public string image_id;
    public string mesh_id;
    public string texture_id;
    public string model_preview_url;
}

[Serializable]
public class ProjectModelsResponse
{
    public string project_id;
    public string project_name;
    public List<BasicModelInfo> models;
}
