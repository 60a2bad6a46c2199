/*
 * Serializable shapes for mesh creation and mesh records. The request names project, source image,
 * model, mesh count and quality, with optional seed, labels and polygon limit; the reply lists
 * mesh ids and job ids. GetMeshInfo describes one stored mesh.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class RequestCreateMesh
{
    public string project_id;
    public string image_id;
    public string mesh_model;
    public int n_meshes;
    public string quality;
    public int? seed = null;
    public List<string> labels;
    public int? max_polygon_count = null;
}

[Serializable]
public class ResponseCreateMesh
{
    public List<string> mesh_ids;
    public string project_id;
    public List<string> job_ids;
}

[Serializable]
public class GetMeshInfo {
    public string id;
    public string project_id;
    public string image_id;
    public string source_image_url;
    public string mesh_quality;
    public string created_at;
    public int level_of_detail;
    public float mc_level;
    public int num_faces;
    public string mesh_url;
}
