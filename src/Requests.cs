/*
 * Static coroutine helpers, each sending one HTTP request through UnityWebRequest and reporting
 * the outcome through callbacks. Post, Get, Download and Delete can add a Bearer header taken from
 * one shared Authorization instance, while Upload sends no header. On success onComplete gets the
 * response body text, or the file path for Download. On failure the error is logged with the URL
 * and method, and onError gets UnityWebRequest's error string. Each method has to be run as a
 * coroutine, because the request is sent at a yield.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEditor;
using UnityEngine.Networking;

public static class Requests
{
    /// <summary>
    /// One instance serves every method here. It has no instance fields, so all token state lives
    /// in PlayerPrefs.
    /// </summary>
    private static Authorization authorization = new Authorization();
    /// <summary>
    /// Authorization.RefreshToken appends "/refresh" to this value, while the methods here take
    /// full URLs from their callers.
    /// </summary>
    public static string baseUrl = "https://api.modelstudio.example";

    /// <summary>
    /// jsonPayload is sent as raw UTF-8 bytes with a JSON content type. onComplete gets the body
    /// text decoded by DownloadHandlerBuffer.
    /// </summary>
    public static IEnumerator Post(string url, string jsonPayload, bool isAuthenticated = true, Func<string, IEnumerator> onComplete = null, Action<string> onError = null)
    {
        var jsonData = Encoding.UTF8.GetBytes(jsonPayload);
        
        using (var request = new UnityWebRequest(url, "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(jsonData);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            
            if (isAuthenticated)
            {
                var token = authorization.GetStoredAccessToken();
                if (token == null)
                {
                    yield return Post(url, jsonPayload, isAuthenticated, onComplete, onError);
                    yield break;
                }
                request.SetRequestHeader("Authorization", "Bearer " + token);
            }
            
            // Yielding the send operation pauses the coroutine until the request finishes, so
            // result is read only after completion.
            yield return request.SendWebRequest();
            
            if (request.result == UnityWebRequest.Result.Success)
            {
                onComplete?.Invoke(request.downloadHandler.text);
            }
            else
            {
                // The log includes the response body and the request size, while onError receives
                // only the error string.
                Debug.LogError($"API error: {request.error} {request.downloadHandler.text} {request.url} {request.method} {request.uploadHandler.data.Length}");
                onError?.Invoke(request.error);
            }
        }
    }

    public static IEnumerator Download(string url, bool isAuthenticated = true, string filePath = null, Func<string, IEnumerator> onComplete = null, Action<string> onError = null)
    {
        if (filePath == null)
        {
            onError?.Invoke("No file path provided");
            yield break;
        }

        using (var request = new UnityWebRequest(url, "GET"))
        {
            // DownloadHandlerFile writes the body straight to filePath, leaving no text in memory,
            // so onComplete receives the path instead.
            request.downloadHandler = new DownloadHandlerFile(filePath);
            
            if (isAuthenticated)
            {
                var token = authorization.GetStoredAccessToken();
                if (token == null)
                {
                    yield return Download(url, isAuthenticated, filePath, onComplete, onError);
                    yield break;
                }
                request.SetRequestHeader("Authorization", "Bearer " + token);
            }
            
            yield return request.SendWebRequest();
            
            // Runs after both success and failure so that the editor's asset database picks up
            // whatever was written to filePath.
            AssetDatabase.Refresh();
            
            if (request.result == UnityWebRequest.Result.Success)
            {
                onComplete?.Invoke(filePath);
            }
            else
            {
                // GET requests have no upload handler, hence the null-conditional on its data
                // length. A file download handler gives no text, so the body is not logged.
                Debug.LogError($"API error: {request.error} {request.url} {request.method} {request.uploadHandler?.data.Length}");
                onError?.Invoke(request.error);
            }
        }
    }

    /// <summary>
    /// Unlike Post and Delete, a failed Get logs no response body.
    /// </summary>
    public static IEnumerator Get(string url, bool isAuthenticated = true, Func<string, IEnumerator> onComplete = null, Action<string> onError = null)
    {
        using (var request = new UnityWebRequest(url, "GET"))
        {
            request.downloadHandler = new DownloadHandlerBuffer();
            
            if (isAuthenticated)
            {
                var token = authorization.GetStoredAccessToken();
                if (token == null)
                {
                    yield return Get(url, isAuthenticated, onComplete, onError);
                    yield break;
                }
                request.SetRequestHeader("Authorization", "Bearer " + token);
            }
            
            yield return request.SendWebRequest();
            
            if (request.result == UnityWebRequest.Result.Success)
            {
                onComplete?.Invoke(request.downloadHandler.text);
            }
            else
            {
                Debug.LogError($"API error: {request.error} {request.url} {request.method}");
                onError?.Invoke(request.error);
            }
        }
    }

    /// <summary>
    /// Upload never attaches a Bearer token, whatever the url is.
    /// </summary>
    public static IEnumerator Upload(string url, Texture2D image, Func<string, IEnumerator> onComplete = null, Action<string> onError = null)
    {
        using (var request = new UnityWebRequest(url, "PUT"))
        {

            // The whole image is encoded to PNG in memory before sending, and the byte length is
            // what the failure log reports.
            request.uploadHandler = new UploadHandlerRaw(image.EncodeToPNG());
            request.downloadHandler = new DownloadHandlerBuffer();

            request.SetRequestHeader("Content-Type", "image/png");
            
            yield return request.SendWebRequest();
            
            if (request.result == UnityWebRequest.Result.Success)
            {
                onComplete?.Invoke(request.downloadHandler.text);
            }
            else
            {
                Debug.LogError($"API error: {request.error} {request.downloadHandler.text} {request.url} {request.method} {request.uploadHandler.data.Length}");
                onError?.Invoke(request.error);
            }
        }
    }

    /// <summary>
    /// Sends a DELETE with no body, and any response text is passed to onComplete.
    /// </summary>
    public static IEnumerator Delete(string url, bool isAuthenticated = true, Func<string, IEnumerator> onComplete = null, Action<string> onError = null)
    {
        using (var request = new UnityWebRequest(url, "DELETE"))
        {
            request.downloadHandler = new DownloadHandlerBuffer();
            
            if (isAuthenticated)
            {
                var token = authorization.GetStoredAccessToken();
                if (token == null)
                {
                    yield return Delete(url, isAuthenticated, onComplete, onError);
                    yield break;
                }
                request.SetRequestHeader("Authorization", "Bearer " + token);
            }
            
            yield return request.SendWebRequest();
            
            if (request.result == UnityWebRequest.Result.Success)
            {
                onComplete?.Invoke(request.downloadHandler.text);
            }
            else
            {
                // A DELETE has no upload handler, so the null-conditional makes the size print
                // empty.
                Debug.LogError($"API error: {request.error} {request.downloadHandler.text} {request.url} {request.method} {request.uploadHandler?.data.Length}");
                onError?.Invoke(request.error);
            }
        }
    }
}
