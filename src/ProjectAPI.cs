/*
 * Static editor coroutines for project and user-library endpoints, each one a single Requests
 * call. The response body is either parsed with JsonUtility or passed on as a raw string. Results
 * reach callers through onComplete after the yielded request has finished.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

public class ProjectAPI
{
    /// <summary>
    /// Only the new name goes in the body. onComplete receives the raw response text and runs only
    /// when that text is non-empty.
    /// </summary>
    public static IEnumerator RenameProject(string projectId, string newName, Action<string> onComplete, Action<string> onError)
    {
        var request = new RenameProjectRequest
        {
            name = newName
        };
        string jsonString = JsonUtility.ToJson(request);

        yield return Requests.Post($"{Requests.baseUrl}/api/project/{projectId}/rename", jsonString, true, (response) =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                onComplete(response);
            }
            return null;
        });
    }

    /// <summary>
    /// On an empty body onError runs first and onComplete still follows with null.
    /// </summary>
    public static IEnumerator GetModelsFromProject(string projectId, Action<ProjectModelsResponse> onComplete, Action<string> onError)
    {
        ProjectModelsResponse projectModelsResponse = null;

        yield return Requests.Get($"{Requests.baseUrl}/api/project/{projectId}/models", true, (response) =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                projectModelsResponse = JsonUtility.FromJson<ProjectModelsResponse>(response);
            }
            else
            {
                Debug.LogError($"Get mesh info failed: {response}");
                onError("Get mesh info failed");
            }
            return null;
        });

        onComplete(projectModelsResponse);
    }

    /// <summary>
    /// limit and offset go straight into the query string; the defaults produce
    /// ?limit=16&amp;offset=0. onComplete gets null when the body is empty.
    /// </summary>
    public static IEnumerator GetProjects(Action<UserProjectResponse> onComplete, int limit = 16, int offset = 0)
    {
        UserProjectResponse projectsResponse = null;
        string url = $"{Requests.baseUrl}/api/user/projects?limit={limit}&offset={offset}";

        yield return Requests.Get(url, true, (response) =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                projectsResponse = JsonUtility.FromJson<UserProjectResponse>(response);
            }
            return null;
        });

        onComplete(projectsResponse);
    }

    /// <summary>
    /// Same paging query as GetProjects but against the assets list, with null passed on an empty
    /// body.
    /// </summary>
    public static IEnumerator GetAssets(Action<AssetDisplayResponse> onComplete, int limit = 16, int offset = 0)
    {
        AssetDisplayResponse assetsResponse = null;
        string url = $"{Requests.baseUrl}/api/user/assets?limit={limit}&offset={offset}";

        yield return Requests.Get(url, true, (response) =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                assetsResponse = JsonUtility.FromJson<AssetDisplayResponse>(response);
            }
            return null;
        });

        onComplete(assetsResponse);
    }

    /// <summary>
    /// onComplete runs after the request, with null when the body was empty.
    /// </summary>
    public static IEnumerator GetProjectInfo(string projectId, Action<GetProjectInfoResponse> onComplete, Action<string> onError)
    {

        GetProjectInfoResponse project = null;

        yield return Requests.Get($"{Requests.baseUrl}/api/project/{projectId}/info", true, (response) =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                project = JsonUtility.FromJson<GetProjectInfoResponse>(response);
            }
            return null;
        });

        onComplete(project);
    }

    /// <summary>
    /// Like RenameProject, this passes the raw response text to onComplete only when it is
    /// non-empty.
    /// </summary>
    public static IEnumerator DeleteProject(string projectId, Action<string> onComplete, Action<string> onError)
    {
        yield return Requests.Delete($"{Requests.baseUrl}/api/project/{projectId}", true, (response) =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                onComplete(response);
            }
            return null;
        });
    }
}
