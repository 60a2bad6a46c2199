/*
 * Serializable shapes for a project's image history, which pair image records with chat entries
 * holding prompt, URLs and any error, plus a project rename body.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class ItemImagePromptChat
{
    public string image_id;
    public string prompt;
    public string created_at;
    public string image_url;
    public string thumbnail_url;
    public string parent_image_url;
    public string parent_image_id;
    public string error;
}

[Serializable]
public class WSImageEditsResponse
{
    public List<GetImageInfo> images;
    public List<ItemImagePromptChat> chats;
}

[Serializable]
public class RenameProjectRequest
{
    public string name;
}
