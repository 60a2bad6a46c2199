/*
 * Serializable request and reply shapes for image creation and job tracking, read and written by
 * ImageAPI and JobAPI with JsonUtility.
 */
using System;

[Serializable]
public class CreateImageRequest
{
    public string prompt;
    public int n;
    public string size;
    public string quality;
    public string image_model;
    /// <summary>
    /// Stays null unless GenerateImage receives a style image URL.
    /// </summary>
    public string style_image_storage_url = null;
}

[Serializable]
public class ResponseNewImage
{
    public string image_id;
    public string project_id;
    public string job_id;
}

[Serializable]
public class JobUpdate
{
    public string job_id;
    public string status;
    public string message;
    public DateTime expected_at;
}

[Serializable]
public class GetImageInfo
{
    public string id;
    public string url;
    public string project_id;
    public string project_name;
}
