/*
 * Runs image work against the remote service as editor coroutines. Each method builds a JSON body
 * from the model classes, sends it through Requests, parses replies with JsonUtility and reports
 * only through callbacks. GenerateImage and EditImage post a job, pass the creation reply to
 * onCreateImage, and poll the job endpoint every two seconds until it reports finished or failed
 * or the ping limit is reached. They then fetch the image record. UploadImage chains UploadToS3
 * (presign, then upload), registration and GetImage. Callbacks set local variables that later
 * steps read, so each yield return must complete before the next step uses them.
 */
using System;
using UnityEngine;
using System.Collections;
using Unity.EditorCoroutines.Editor;

public class ImageAPI
{
    /// <summary>
    /// imageQuality and imageModel are lowercased before sending, so a null in either throws before
    /// any request is made; styleImageStorageUrl may stay null.
    /// </summary>
    public static IEnumerator GenerateImage(string promptText, string imageModel, string imageQuality, Texture inputImage, Action<ResponseNewImage> onCreateImage, Action<GetImageInfo> onComplete, Action<string> onError, string styleImageStorageUrl = null)
    {
        // Count and size are fixed, so each call asks for one 1024x1024 image.
        var imageRequest = new CreateImageRequest
        {
            prompt = promptText,
            n = 1,
            size = "1024x1024",
            quality = imageQuality.ToLower(),
            image_model = imageModel.ToLower(),
            style_image_storage_url = styleImageStorageUrl
        };

        string endpoint = Requests.baseUrl + "/api/image/create";
        string jsonData = JsonUtility.ToJson(imageRequest);
        // Set inside the Post callback and left null when the reply is empty or the request
        // errors, which skips all polling below.
        ResponseNewImage createImageResponse = null;

        yield return Requests.Post(endpoint, jsonData, true, response =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                createImageResponse = JsonUtility.FromJson<ResponseNewImage>(response);
                // Fires as soon as the job is accepted, before the image exists, so the caller
                // gets the image, project and job ids early.
                onCreateImage(createImageResponse);
            }
            else
            {
                Debug.LogError("Image generation request failed");
                onError("Image generation request failed");
            }

            return null;
        }, error => {
            Debug.LogError("Image generation request failed: " + error);
            onError("Image generation request failed");
        });

        // The counter is raised before the comparison, so the loop ends on the 121st unfinished
        // status reply; with the 2-second wait that bounds polling to about four minutes plus
        // request time.
        int max_pings = 120;
        int current_ping = 0;

        // Without a job id there is nothing to poll, so the call ends with onError; a failed or
        // empty reply has reported its own.
        if (createImageResponse != null && !string.IsNullOrEmpty(createImageResponse.job_id))
        {
            // One wait object is reused; each yield pauses the editor coroutine two seconds before
            // the next status request.
            var wait = new EditorWaitForSeconds(2f);
            while (true)
            {
                yield return wait;
                // Reset every round so a status read in an earlier round cannot end the loop.
                JobUpdate statusResponse = null;

                string statusEndpoint = Requests.baseUrl + "/api/job/" + createImageResponse.job_id;

                // A status reply with no text leaves statusResponse null, which counts as still
                // running.
                yield return Requests.Get(statusEndpoint, true, response =>
                {
                    if (!string.IsNullOrEmpty(response))
                    {
                        statusResponse = JsonUtility.FromJson<JobUpdate>(response);
                    }
                    return null;
                });

                // Any other status, or none, keeps polling; a failed job also ends the loop and
                // still goes on to fetch the image record.
                if (statusResponse != null && (statusResponse.status == "finished" || statusResponse.status == "failed"))
                {
                    break;
                }
                else if (++current_ping > max_pings)
                {
                    break;
                }
            }

            // Fetched after polling stops for any reason, so onComplete can receive an image whose
            // job failed or ran out of pings.
            GetImageInfo imageResponse = null;
            // Looked up by image_id from the creation reply, not by the job id that was polled.
            string imageEndpoint = Requests.baseUrl + "/api/image/" + createImageResponse.image_id;

            yield return Requests.Get(imageEndpoint, true, response =>
            {
                if (!string.IsNullOrEmpty(response))
                {
                    imageResponse = JsonUtility.FromJson<GetImageInfo>(response);
                }
                else
                {
                    Debug.LogError("Get image info failed: " + response);
                }
                return null;
            });
            // In this branch onComplete always runs, with null when the image fetch returned no
            // text.
            onComplete(imageResponse);
        }
        else if (createImageResponse != null)
        {
            // Reached only when the creation reply parsed but carried no job_id.
            onError("No image ID found");
        }
    }

    /// <summary>
    /// Follows the GenerateImage flow against the project's edit endpoint, with imageId sent as the
    /// parent. It differs in three ways: size is "auto", polling stops after at most 120 status
    /// requests, and the final fetch calls onComplete only on a non-empty reply and onError
    /// otherwise.
    /// </summary>
    public static IEnumerator EditImage(string projectId, string imageModel, string imageQuality, string imageId, string prompt, Action<ResponseNewImage> onCreateImage, Action<GetImageInfo> onComplete, Action<string> onError)
    {
        string endpoint = Requests.baseUrl + "/api/image/" + projectId + "/edit";
        var requestData = new RequestEditImage
        {
            project_id = projectId,
            parent_image_id = imageId,
            prompt = prompt,
            n = 1,
            size = "auto",
            quality = imageQuality.ToLower(),
            image_model = imageModel.ToLower()
        };

        string jsonData = JsonUtility.ToJson(requestData);
        ResponseNewImage createImageResponse = null;

        yield return Requests.Post(endpoint, jsonData, true, response =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                createImageResponse = JsonUtility.FromJson<ResponseNewImage>(response);
                onCreateImage(createImageResponse);
            }
            else
            {
                Debug.LogError("Image edit request failed");
                onError("Image edit request failed");
            }

            return null;
        }, error => {
            Debug.LogError("Image edit request failed: " + error);
            onError("Image edit request failed");
        });

        int max_pings = 120;
        int current_ping = 0;

        if (createImageResponse != null && !string.IsNullOrEmpty(createImageResponse.job_id))
        {
            var wait = new EditorWaitForSeconds(2f);
            // The counter is checked before each round and raised after it, so rounds 0 through
            // 119 run, 120 requests at most.
            while (max_pings > current_ping)
            {
                yield return wait;
                JobUpdate statusResponse = null;

                string statusEndpoint = Requests.baseUrl + "/api/job/" + createImageResponse.job_id;

                yield return Requests.Get(statusEndpoint, true, response =>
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

            GetImageInfo imageResponse = null;
            string imageEndpoint = Requests.baseUrl + "/api/image/" + createImageResponse.image_id;

            yield return Requests.Get(imageEndpoint, true, response =>
            {
                if (!string.IsNullOrEmpty(response))
                {
                    imageResponse = JsonUtility.FromJson<GetImageInfo>(response);
                    // Called only with a parsed record here, unlike GenerateImage, which also
                    // passes null.
                    onComplete(imageResponse);
                }
                else
                {
                    Debug.LogError("Get image info failed: " + response);
                    onError("Get image info failed");
                }
                return null;
            });
        }
        else if (createImageResponse != null)
        {
            onError("No image ID found");
        }
    }

    /// <summary>
    /// Fetches one image record by id.
    /// </summary>
    public static IEnumerator GetImage(string imageId, Action<GetImageInfo> onComplete, Action<string> onError)
    {
        GetImageInfo imageResponse = null;
        string imageEndpoint = Requests.baseUrl + "/api/image/" + imageId;

        yield return Requests.Get(imageEndpoint, true, response =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                imageResponse = JsonUtility.FromJson<GetImageInfo>(response);
            }
            return null;
        }, error => {
            Debug.LogError("Get image failed: " + error);
            onError("Get image failed");
        });

        // Runs whatever the outcome, with null when the reply was empty or the request failed, so
        // callers must accept null.
        onComplete(imageResponse);
    }

    public static IEnumerator GetImagesFromProject(string projectId, Action<WSImageEditsResponse> onComplete, Action<string> onError)
    {
        WSImageEditsResponse imageResponse = null;
        string endpoint = Requests.baseUrl + "/api/project/" + projectId + "/images";

        yield return Requests.Get(endpoint, true, response =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                imageResponse = JsonUtility.FromJson<WSImageEditsResponse>(response);
            }
            else
            {
                Debug.LogError("Get images from project failed: " + response);
                onError("Get images from project failed");
            }
            return null;
        }, error => {
            Debug.LogError("Get images from project failed: " + error);
            onError("Get images from project failed");
        });

        // Runs even after an empty reply has already gone to onError, passing null in that case.
        onComplete(imageResponse);
    }

    /// <summary>
    /// Asks the service what a generation with these settings would cost; the price reaches the
    /// caller as an int.
    /// </summary>
    public static IEnumerator CalculateImageCost(string imageModel, string imageQuality, bool hasStyleImage, Action<int> onComplete, Action<string> onError)
    {
        string endpoint = Requests.baseUrl + "/api/image/cost";
        var requestData = new RequestImageCost
        {
            image_model = imageModel.ToLower(),
            quality = imageQuality.ToLower(),
            has_style_image = hasStyleImage
        };

        string jsonData = JsonUtility.ToJson(requestData);
        ResponseImageCost responseImageCost = null;

        yield return Requests.Post(endpoint, jsonData, true, response =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                responseImageCost = JsonUtility.FromJson<ResponseImageCost>(response);
                // JsonUtility leaves cost at 0 if the reply has no cost field, so a malformed
                // reply still reports 0 here.
                onComplete(responseImageCost.cost);
            }
            else
            {
                Debug.LogError("Calculate image cost failed: " + response);
                onError("Calculate image cost failed");
            }
            return null;
        }, error => {
            Debug.LogError("Calculate image cost failed: " + error);
            onError("Calculate image cost failed");
        });
    }

    /// <summary>
    /// Asks the service for a presigned URL for mimeType, then sends the texture to that URL with
    /// Requests.Upload. The image_id issued with the URL is what later identifies the upload.
    /// </summary>
    public static IEnumerator UploadToS3(Texture2D image, string mimeType, Action<RequestUploadImage> onComplete, Action<string> onError)
    {
        string endpoint = Requests.baseUrl + "/api/image/presign";
        var requestData = new RequestGeneratePresignedUrl
        {
            content_type = mimeType
        };

        string jsonData = JsonUtility.ToJson(requestData);
        ResponseGeneratePresignedUrl responseGeneratePresignedUrl = null;

        yield return Requests.Post(endpoint, jsonData, true, response =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                responseGeneratePresignedUrl = JsonUtility.FromJson<ResponseGeneratePresignedUrl>(response);
            }
            else
            {
                Debug.LogError("Upload to S3 failed: " + response);
                onError("Upload to S3 failed");
            }
            return null;
        }, error => {
            Debug.LogError("Upload to S3 failed: " + error);
            onError("Upload to S3 failed");
        });

        // Stops before uploading when no presigned URL came back; the failure was reported above.
        if (responseGeneratePresignedUrl == null)
        {
            yield break;
        }

        yield return Requests.Upload(responseGeneratePresignedUrl.presigned_url, image, response =>
        {
            // Built from the presign reply; the upload response itself is not read.
            var requestUploadImage = new RequestUploadImage
            {
                image_id = responseGeneratePresignedUrl.image_id,
                presigned_url = responseGeneratePresignedUrl.presigned_url
            };
            onComplete(requestUploadImage);
            return null;
        }, error => {
            Debug.LogError("Failed to upload image: " + error);
            onError("Failed to upload image: " + error);
        });
    }

    /// <summary>
    /// Stores the texture through UploadToS3, registers it with the upload endpoint, then reads the
    /// new record back through GetImage. Each step ends the coroutine when the previous one
    /// produced nothing, so onComplete fires at most once.
    /// </summary>
    public static IEnumerator UploadImage(Texture2D image, string mimeType, Action<GetImageInfo> onComplete, Action<string> onError)
    {
        RequestUploadImage requestUploadImage = null;

        yield return UploadToS3(image, mimeType, response =>
        {
            requestUploadImage = response;
        }, error => {
            Debug.LogError("Upload image failed: " + error);
            // The upload error is logged here, and the caller gets only a generic message.
            onError("Upload image failed");
        });

        if (requestUploadImage == null)
        {
            yield break;
        }

        string endpoint = Requests.baseUrl + "/api/image/upload";
        // The id and presigned URL from UploadToS3 become the registration body.
        string jsonData = JsonUtility.ToJson(requestUploadImage);
        ResponseNewImage responseNewImage = null;

        yield return Requests.Post(endpoint, jsonData, true, response =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                responseNewImage = JsonUtility.FromJson<ResponseNewImage>(response);
            }
            else
            {
                Debug.LogError("Failed to upload image: " + response);
                onError("Failed to upload image: " + response);
            }
            return null;
        }, error => {
            Debug.LogError("Upload image failed: " + error);
            onError("Upload image failed");
        });

        if (responseNewImage == null)
        {
            yield break;
        }

        // Uses the image_id from the registration reply, not the one issued with the presigned
        // URL.
        yield return GetImage(responseNewImage.image_id, imageResponse =>
        {
            // GetImage hands on null after a failure, which onError has reported.
            if (imageResponse != null) onComplete(imageResponse);
        }, error => {
            onError("Failed to get image: " + error);
        });
    }
}
