/*
 * Logs a user in by posting the username and password as JSON to the login endpoint. When the
 * reply holds an access token, the access token, refresh token and expiry are read out of it and
 * handed to a shared Authorization instance to store. Login is a coroutine, so the caller must run
 * it, and its outcome reaches the caller only through onSuccess or onError.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class AuthAPI
{
    /// <summary>
    /// One static instance is shared by every Login call, so tokens stored by one login are what
    /// later code reads.
    /// </summary>
    static Authorization authorization = new Authorization();

    public static IEnumerator Login(string username, string password, Action<string> onSuccess, Action<string> onError)
    {
        string endpoint = Requests.baseUrl + "/login";
        // is_web is not set here, so it is sent as false.
        var requestData = new LoginRequest { username = username, password = password };
        string jsonData = JsonUtility.ToJson(requestData);

        yield return Requests.Post(endpoint, jsonData, false, response =>
        {
            if (!string.IsNullOrEmpty(response))
            {
                // A reply without the access_token text skips extraction and falls through to the
                // shared failure call below.
                if (response.Contains("access_token"))
                {
                    string accessToken = authorization.ExtractToken(response, "access_token");
                    string refreshToken = authorization.ExtractToken(response, "refresh_token");
                    string expiresIn = authorization.ExtractToken(response, "expires_in");

                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        authorization.StoreAccessToken(accessToken);
                        authorization.StoreRefreshToken(refreshToken);
                        authorization.StoreTokenExpiry(expiresIn);
                        onSuccess("Login successful");
                        return null;
                    }
                    else
                    {
                        onError("Login failed: " + response);
                        return null;
                    }
                }
            }
            else
            {
                Debug.LogError("Request failed");
            }
            // Reached for an empty reply or for one that lacks access_token; an empty reply is
            // also logged first.
            onError("Login failed: " + response);
            return null;
        }, error => onError("Login failed: " + error));
    }
}
