/*
 * Serializable JSON bodies and replies for service calls: image editing, image cost, presigned
 * upload, project info, mesh and texture cost estimates, mesh regeneration and texture creation.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class RequestEditImage
{
    /// <summary>
    /// Filled by ImageAPI.EditImage, which sends size "auto", a count of one, and lowercased
    /// quality and model.
    /// </summary>
    public string project_id;
    public string parent_image_id;
    public string prompt;
    public int n;
    public string size;
    public string quality;
    public string image_model;
}

[Serializable]
public class RequestImageCost
{
    /// <summary>
    /// ImageAPI.CalculateImageCost lowercases the model and quality before sending them.
    /// </summary>
    public string image_model;
    public string quality;
    public bool has_style_image;
}

[Serializable]
public class ResponseImageCost
{
    public int cost;
}

[Serializable]
public class RequestGeneratePresignedUrl
{
    /// <summary>
    /// The MIME type that ImageAPI.UploadToS3 passes on when it asks for an upload URL.
    /// </summary>
    public string content_type;
}

[Serializable]
public class ResponseGeneratePresignedUrl
{
    public string presigned_url;
    /// <summary>
    /// Issued together with the URL and later copied into RequestUploadImage.
    /// </summary>
    public string image_id;
}

[Serializable]
public class RequestUploadImage
{
    /// <summary>
    /// Filled from ResponseGeneratePresignedUrl and posted to the upload endpoint by
    /// ImageAPI.UploadImage, then serialized with both fields as the registration body.
    /// </summary>
    public string image_id;
    public string presigned_url;
}

[Serializable]
public class GetProjectInfoResponse
{
    public string project_id;
    public string name;
    public string preview_url;
    public string mesh_url;
    public string textured_url;
    public string created_at;
    public bool is_public;
    public bool editable;
    public string main_branch_id;
}

[Serializable]
public class RequestCalculateMeshGenCost
{
    /// <summary>
    /// Same options as RequestCreateMesh but without project or image, so a cost can be asked for
    /// before a mesh is requested.
    /// </summary>
    public string mesh_model;
    public int n_meshes;
    public string quality;
    public int? seed = null;
    public List<string> labels;
    public int? max_polygon_count = null;
}

[Serializable]
public class ResponseGenerateMeshInfo
{
    public int cost;
    public Dictionary<string, List<string>> labels;
}

[Serializable]
public class RequestCalculateTextureGenCost
{
    /// <summary>
    /// Same prompt, quality and seed as RequestCreateTexture, without the project, image and mesh
    /// ids.
    /// </summary>
    public string prompt;
    public string texture_quality;
    public int seed;
}

[Serializable]
public class ResponseGenerateTextureInfo
{
    public int cost;
}

[Serializable]
public class RequestRegenerateMesh
{
    public string project_id;
    public string mesh_id;
    public float face_count;
    public int level_of_detail;
    public float surface_thickness;
}

[Serializable]
public class RequestCreateTexture
{
    public string project_id;
    public string image_id;
    public string mesh_id;
    public string prompt;
    public string texture_quality;
    public int seed;
}

[Serializable]
public class ResponseCreateTexture
{
    /// <summary>
    /// Texture ids and job ids come back as parallel lists.
    /// </summary>
    public List<string> texture_ids;
    public string project_id;
    public List<string> job_ids;
}
