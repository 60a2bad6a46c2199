/*
 * Reads job status from the service: one job by id, or the jobs tied to an image, mesh or texture,
 * optionally narrowed by a status query parameter. Each method is a coroutine that issues a single
 * GET through Requests and parses the reply with JsonUtility into JobUpdate or GetJobUpdates.
 * Results come back only through callbacks. Only the image query sends an empty reply to onError;
 * the other queries make no callback for it.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class JobAPI
{
    public static IEnumerator GetJob(string jobId, Action<JobUpdate> onComplete, Action<string> onError)
    {
        string endpoint = Requests.baseUrl + "/api/job/" + jobId;

        yield return Requests.Get(endpoint, true, response =>
        {
            if (!string.IsNullOrEmpty(response))
                onComplete(JsonUtility.FromJson<JobUpdate>(response));
            return null;
        });
    }

    public static IEnumerator GetPendingJobsForImage(string imageId, Action<GetJobUpdates> onComplete, Action<string> onError, string status = null)
    {
        // With status "finished" the URL ends in /api/job/image/{imageId}?status=finished. A null
        // status omits the query, while an empty string still appends "?status=" with no value.
        var statusQuery = (status != null) ? "?status=" + status : "";
        string endpoint = Requests.baseUrl + "/api/job/image/" + imageId + statusQuery;

        yield return Requests.Get(endpoint, true, response =>
        {
            if (!string.IsNullOrEmpty(response))
                onComplete(JsonUtility.FromJson<GetJobUpdates>(response));
            else
                onError("Failed to get pending jobs for image: " + response);
            return null;
        });
    }

    public static IEnumerator GetPendingJobsForMesh(string meshId, Action<GetJobUpdates> onComplete, Action<string> onError, string status = null)
    {
        var statusQuery = (status != null) ? "?status=" + status : "";
        string endpoint = Requests.baseUrl + "/api/job/mesh/" + meshId + statusQuery;

        yield return Requests.Get(endpoint, true, response =>
        {
            if (!string.IsNullOrEmpty(response))
                onComplete(JsonUtility.FromJson<GetJobUpdates>(response));
            return null;
        });
    }

    public static IEnumerator GetPendingJobsForTexture(string textureId, Action<GetJobUpdates> onComplete, Action<string> onError, string status = null)
    {
        var statusQuery = (status != null) ? "?status=" + status : "";
        string endpoint = Requests.baseUrl + "/api/job/texture/" + textureId + statusQuery;

        yield return Requests.Get(endpoint, true, response =>
        {
            if (!string.IsNullOrEmpty(response))
                onComplete(JsonUtility.FromJson<GetJobUpdates>(response));
            return null;
        });
    }
}
