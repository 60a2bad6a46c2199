/*
 * Static editor coroutines that call the mesh and texture endpoints through Requests. Each one
 * builds a request object, serializes it with JsonUtility, yields a Requests call and passes the
 * parsed result to the caller's callbacks. GenerateMesh, RegenerateMesh and CreateTexture each run
 * three stages: a POST that returns id arrays, a poll on the first job id paced by
 * EditorWaitForSeconds, then a GET for the first resulting asset. Results leave the Requests
 * callbacks through captured locals that are read right after each yield, so every stage depends
 * on the callback having run by the time the yielded enumerator ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.EditorCoroutines.Editor;

public class MeshAPI
{
    /// <summary>
    /// Flow is create, poll the job every 2 seconds, then fetch mesh info; once the create request
    /// has given a job, onComplete is always called at the end, with null if the info request
    /// returned nothing. A failed create request ends with onError alone.
    /// </summary>
    public static IEnumerator GenerateMesh(string projectId, string imageId, string meshModel, int nMeshes, string quality,
        Action<ResponseCreateMesh> onCreateMesh, Action<GetMeshInfo> onComplete, Action<string> onError, int? seed = null,
        List<string> labels = null, int? maxPolygonCount = null)
    {
        // Quality is lowercased before it is sent here, while CalculateMeshCost sends quality
        // exactly as given.
        var request = new RequestCreateMesh
        {
            project_id = projectId,
            image_id = imageId,
            mesh_model = meshModel,
            n_meshes = nMeshes,
            quality = quality.ToLower(),
            seed = seed,
            labels = labels,
            max_polygon_count = maxPolygonCount
        };
        string jsonString = JsonUtility.ToJson(request);
        // Stays null if the create request returned an empty body or errored; then there is nothing
        // to poll.
        ResponseCreateMesh responseCreateMesh = null;
        // onCreateMesh fires as soon as the job exists and before any polling, so callers get the
        // job and mesh ids while the job is still running.
        yield return Requests.Post($"{Requests.baseUrl}/api/mesh/{projectId}/create", jsonString, true, (response) =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                responseCreateMesh = JsonUtility.FromJson<ResponseCreateMesh>(response);
                onCreateMesh(responseCreateMesh);
            }
            else
            {
                Debug.LogError("Mesh creation request failed");
                onError("Mesh creation request failed");
            }
            return null;
        },
        (error) =>
        {
            Debug.LogError($"Mesh creation request failed: {error}");
            onError("Mesh creation request failed");
        });
        if (responseCreateMesh == null) yield break;

        // Poll the server until the mesh creation job is complete
        EditorWaitForSeconds wait = new EditorWaitForSeconds(2);
        // The check pre-increments current_ping and breaks once it passes 120, so the loop makes
        // at most 121 status requests. That is about 242 seconds of 2-second waits plus request
        // time.
        int max_pings = 120;
        int current_ping = 0;

        while (true)
        {
            // This is reset on each pass so that an empty body from one poll is not mistaken for
            // the previous poll's status.
            JobUpdate statusResponse = null;

            // The wait comes before the request, so the first status check happens 2 seconds after
            // creation.
            yield return wait;

            // Only the first job id is polled, even when nMeshes asks for several meshes.
            yield return Requests.Get($"{Requests.baseUrl}/api/job/{responseCreateMesh.job_ids[0]}", true, (response) =>
            {
                if (!string.IsNullOrEmpty(response))
                {
                    statusResponse = JsonUtility.FromJson<JobUpdate>(response);
                }
                return null;
            });

            // A "failed" status also ends the loop, and so does running out of pings. Either way
            // the code goes on to fetch mesh info. Status strings are compared exactly and
            // case-sensitively. Because of the short-circuit, current_ping only advances on polls
            // that report no final status.
            if ((statusResponse != null &&
                (statusResponse.status == "finished" || statusResponse.status == "failed")) ||
                ++current_ping > max_pings)
            {
                break;
            }
        }

        // This is a fixed 10-second pause before the info request; RegenerateMesh fetches
        // immediately after polling instead.
        wait = new EditorWaitForSeconds(10);
        yield return wait;

        GetMeshInfo meshResponse = null;

        // Only the first mesh id is fetched, matching the single job that was polled.
        yield return Requests.Get($"{Requests.baseUrl}/api/mesh/{responseCreateMesh.mesh_ids[0]}", true, (response) =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                meshResponse = JsonUtility.FromJson<GetMeshInfo>(response);
            }
            else
            {
                Debug.LogError($"Get mesh info failed: {response}");
                onError("Get mesh info failed");
            }
            return null;
        });

        // This also runs after onError when the info body was empty, so callers can see onError
        // followed by onComplete(null).
        onComplete(meshResponse);
    }

    /// <summary>
    /// Single lookup of mesh info by id. On an empty body onError runs and then onComplete still
    /// runs with null, so onComplete handlers must accept null.
    /// </summary>
    public static IEnumerator GetMesh(string meshId, Action<GetMeshInfo> onComplete, Action<string> onError)
    {
        GetMeshInfo meshResponse = null;

        yield return Requests.Get($"{Requests.baseUrl}/api/mesh/{meshId}", true, (response) =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                meshResponse = JsonUtility.FromJson<GetMeshInfo>(response);
            }
            else
            {
                Debug.LogError($"Get mesh info failed: {response}");
                onError("Get mesh info failed");
            }
            return null;
        });

        onComplete(meshResponse);
    }

    /// <summary>
    /// Same shape as GetMesh but for texture info. onComplete runs after the request, with null
    /// following onError if the body was empty.
    /// </summary>
    public static IEnumerator GetTexture(string textureId, Action<GetTextureInfo> onComplete, Action<string> onError)
    {
        GetTextureInfo textureResponse = null;

        yield return Requests.Get($"{Requests.baseUrl}/api/texture/{textureId}", true, (response) =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                textureResponse = JsonUtility.FromJson<GetTextureInfo>(response);
            }
            else
            {
                Debug.LogError($"Get texture info failed: {response}");
                onError("Get texture info failed");
            }
            return null;
        });

        onComplete(textureResponse);
    }

    /// <summary>
    /// Saves the server's export of a mesh to Assets/Generated Assets/model_{assetId}.{fileType}
    /// and reports the path handed back by Requests.Download. Both callbacks are optional, hence
    /// the ?.Invoke calls.
    /// </summary>
    public static IEnumerator DownloadAsset(string assetId, string fileType, bool textured = false, Action<string> onComplete = null, Action<string> onError = null)
    {
        // textured is interpolated with bool.ToString, so the query carries a capitalised value,
        // for example format=fbx&textured=False.
        string url = $"{Requests.baseUrl}/api/mesh/{assetId}/download?format={fileType}&textured={textured}";

        yield return Requests.Download(url, true, $"Assets/Generated Assets/model_{assetId}.{fileType}", filepath =>
        {
            if (!string.IsNullOrEmpty(filepath))
            {
                onComplete?.Invoke(filepath);
            }
            else
            {
                Debug.LogError($"Download asset failed: {filepath}");
                onError?.Invoke("Download asset failed");
            }
            return null;
        },
        (error) =>
        {
            Debug.LogError($"Download asset failed: {error}");
            onError?.Invoke("Download asset failed");
        });
    }

    /// <summary>
    /// Prices a mesh generation using the same parameters GenerateMesh sends, with projectId only
    /// in the URL. onComplete runs inside the response callback, so it fires only for a non-empty
    /// body.
    /// </summary>
    public static IEnumerator CalculateMeshCost(string projectId, string meshModel, string quality, int nMeshes,
        int? seed, List<string> labels, int? maxPolygonCount, Action<ResponseGenerateMeshInfo> onComplete, Action<string> onError)
    {
        var request = new RequestCalculateMeshGenCost
        {
            mesh_model = meshModel,
            n_meshes = nMeshes,
            quality = quality,
            seed = seed,
            labels = labels,
            max_polygon_count = maxPolygonCount
        };

        string jsonString = JsonUtility.ToJson(request);
        ResponseGenerateMeshInfo responseMeshCost = null;

        yield return Requests.Post($"{Requests.baseUrl}/api/mesh/{projectId}/preview/mesh_cost", jsonString, true, (response) =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                responseMeshCost = JsonUtility.FromJson<ResponseGenerateMeshInfo>(response);
                onComplete(responseMeshCost);
            }
            else
            {
                Debug.LogError($"Calculate mesh cost failed: {response}");
                onError("Calculate mesh cost failed");
            }
            return null;
        },
        (error) =>
        {
            Debug.LogError($"Download asset failed: {error}");
            onError("Download asset failed");
        });
    }

    /// <summary>
    /// Texture counterpart of CalculateMeshCost. The seed is a plain int here, so a value is always
    /// serialized, unlike the nullable seed of the mesh requests.
    /// </summary>
    public static IEnumerator CalculateTextureCost(string projectId, string prompt, string quality, int seed,
        Action<ResponseGenerateTextureInfo> onComplete, Action<string> onError)
    {
        var request = new RequestCalculateTextureGenCost
        {
            prompt = prompt,
            texture_quality = quality,
            seed = seed
        };

        string jsonString = JsonUtility.ToJson(request);
        ResponseGenerateTextureInfo responseTextureCost = null;

        yield return Requests.Post($"{Requests.baseUrl}/api/mesh/{projectId}/preview/texture_cost", jsonString, true, (response) =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                responseTextureCost = JsonUtility.FromJson<ResponseGenerateTextureInfo>(response);
                onComplete(responseTextureCost);
            }
            else
            {
                Debug.LogError($"Calculate texture cost failed: {response}");
                onError("Calculate texture cost failed");
            }
            return null;
        },
        (error) =>
        {
            Debug.LogError($"Calculate texture cost failed: {error}");
            onError("Calculate texture cost failed");
        });
    }

    /// <summary>
    /// Same create-then-poll flow as GenerateMesh, but onComplete fires only when mesh info
    /// arrives.
    /// </summary>
    public static IEnumerator RegenerateMesh(string projectId, string meshId, float faceCount,
        int levelOfDetail, float surfaceThickness, Action<ResponseCreateMesh> onCreateMesh, Action<GetMeshInfo> onComplete, Action<string> onError)
    {
        // face_count and surface_thickness are sent as floats and level_of_detail as an int.
        // projectId appears both in the body and in the URL.
        var request = new RequestRegenerateMesh
        {
            project_id = projectId,
            mesh_id = meshId,
            face_count = faceCount,
            level_of_detail = levelOfDetail,
            surface_thickness = surfaceThickness
        };
        string jsonString = JsonUtility.ToJson(request);
        ResponseCreateMesh responseCreateMesh = null;
        yield return Requests.Post($"{Requests.baseUrl}/api/mesh/{projectId}/regen", jsonString, true, (response) =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                responseCreateMesh = JsonUtility.FromJson<ResponseCreateMesh>(response);
                onCreateMesh(responseCreateMesh);
            }
            else
            {
                // An empty body reports onError without logging, unlike the other create requests
                // in this class.
                onError("Regenerate mesh failed");
            }
            return null;
        },
        (error) =>
        {
            Debug.LogError($"Regenerate mesh failed: {error}");
            onError("Regenerate mesh failed");
        });
        if (responseCreateMesh == null) yield break;

        // Poll the server until the mesh creation job is complete
        EditorWaitForSeconds wait = new EditorWaitForSeconds(2);
        // Same budget as GenerateMesh: at most 121 status requests at 2-second intervals before
        // the code stops waiting and fetches info anyway.
        int max_pings = 120;
        int current_ping = 0;
        while (true)
        {
            JobUpdate statusResponse = null;

            yield return wait;

            yield return Requests.Get($"{Requests.baseUrl}/api/job/{responseCreateMesh.job_ids[0]}", true, (response) =>
            {
                if (!string.IsNullOrEmpty(response))
                {
                    statusResponse = JsonUtility.FromJson<JobUpdate>(response);
                }
                return null;
            });

            if ((statusResponse != null &&
                (statusResponse.status == "finished" || statusResponse.status == "failed")) ||
                ++current_ping > max_pings)
            {
                break;
            }
        }
        GetMeshInfo meshResponse = null;

        // Requested straight after polling ends, with no extra pause. onComplete is called inside
        // the callback, so an empty body results in onError only.
        yield return Requests.Get($"{Requests.baseUrl}/api/mesh/{responseCreateMesh.mesh_ids[0]}", true, (response) =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                meshResponse = JsonUtility.FromJson<GetMeshInfo>(response);
                onComplete(meshResponse);
            }
            else
            {
                Debug.LogError($"Get mesh info failed: {response}");
                onError("Get mesh info failed");
            }
            return null;
        });
    }

    /// <summary>
    /// Applies a texture to an existing mesh: it posts the request, polls the first texture job,
    /// then reuses GetTexture for the first texture id. onCreateTexture receives the ids before
    /// polling starts.
    /// </summary>
    public static IEnumerator CreateTexture(string projectId, string imageId, string meshId, string prompt, string quality,
        int seed, Action<ResponseCreateTexture> onCreateTexture, Action<GetTextureInfo> onComplete, Action<string> onError)
    {
        var request = new RequestCreateTexture
        {
            project_id = projectId,
            image_id = imageId,
            mesh_id = meshId,
            prompt = prompt,
            texture_quality = quality,
            seed = seed
        };

        string jsonString = JsonUtility.ToJson(request);
        ResponseCreateTexture responseCreateTexture = null;

        yield return Requests.Post($"{Requests.baseUrl}/api/mesh/{projectId}/texture", jsonString, true, (response) =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                responseCreateTexture = JsonUtility.FromJson<ResponseCreateTexture>(response);
                onCreateTexture(responseCreateTexture);
            }
            else
            {
                Debug.LogError($"Create texture failed: {response}");
                onError("Create texture failed");
            }
            return null;
        },
        (error) =>
        {
            Debug.LogError($"Create texture failed: {error}");
            onError("Create texture failed");
        });
        if (responseCreateTexture == null) yield break;

        // Poll the server until the texture creation job is complete
        var wait = new EditorWaitForSeconds(2);
        int max_pings = 120;
        int current_ping = 0;

        // Here the limit is checked before each pass, so at most 120 status requests are made, one
        // fewer than in the mesh loops.
        while (current_ping < max_pings)
        {
            JobUpdate statusResponse = null;
            yield return wait;
            yield return Requests.Get($"{Requests.baseUrl}/api/job/{responseCreateTexture.job_ids[0]}", true, (response) =>
            {
                if (!string.IsNullOrEmpty(response))
                {
                    statusResponse = JsonUtility.FromJson<JobUpdate>(response);
                }
                return null;
            });

            if (statusResponse != null && (statusResponse.status == "finished" || statusResponse.status == "failed"))
            {
                break;
            }
            current_ping++;
        }

        GetTextureInfo textureResponse = null;

        // GetTexture runs to completion as a nested coroutine, and its onComplete stores the
        // result here. Its error path logs and forwards to the caller's onError, and on an empty
        // body its onComplete still sets null.
        yield return MeshAPI.GetTexture(responseCreateTexture.texture_ids[0], (texture) =>
        {
            textureResponse = texture;
        },
        (error) =>
        {
            Debug.LogError($"Get texture info failed: {error}");
            onError("Get texture info failed");
        });

        // Reached even after the error path above, so the caller can get onError followed by
        // onComplete(null).
        onComplete(textureResponse);
    }

}
