/*
 * Checks how Authorization reads tokens out of a login answer and how it stores and reads back the
 * access token. It returns the token only while the stored expiry is still ahead, whether that
 * expiry is a timestamp or a count of seconds.
 */
using UnityEngine;
using Xunit;

/// <summary>The token rules the jobs rest on.</summary>
public class AuthorizationTests
{
    [Fact]
    public void ExtractToken_ReadsTheNamedValue_OrNull()
    {
        var authorization = new Authorization();
        string body = "{\"access_token\":\"abc\",\"refresh_token\":\"def\",\"expires_in\":\"2030-01-01T00:00:00Z\"}";
        Assert.Equal("abc", authorization.ExtractToken(body, "access_token"));
        Assert.Equal("2030-01-01T00:00:00Z", authorization.ExtractToken(body, "expires_in"));
        // If the body has no such key, the result is null rather than an empty string.
        Assert.Null(authorization.ExtractToken("{\"detail\":\"Invalid\"}", "access_token"));
    }

    [Fact]
    public void StoredToken_IsReadBackWhileItsExpiryLiesAhead()
    {
        // signIn: false starts a fresh service and clears PlayerPrefs, so no token is stored yet.
        using var session = new Session(signIn: false);
        var authorization = new Authorization();
        Assert.Null(authorization.GetStoredAccessToken());

        authorization.StoreAccessToken("token-1");
        authorization.StoreTokenExpiry("2099-01-01T00:00:00Z");
        // The value kept under that key is not the raw token, yet GetStoredAccessToken still gives
        // back "token-1".
        Assert.NotEqual("token-1", PlayerPrefs.GetString("Valnevo_AccessToken"));
        Assert.Equal("token-1", authorization.GetStoredAccessToken());

        // "3600" is a lifetime in seconds rather than a timestamp, and the token still counts as
        // live.
        authorization.StoreTokenExpiry("3600");
        Assert.Equal("token-1", authorization.GetStoredAccessToken());
    }

    [Fact]
    public void ExpiredToken_WithoutRefreshToken_StaysUnusable()
    {
        using var session = new Session(signIn: false);
        var authorization = new Authorization();
        authorization.StoreAccessToken("token-1");
        authorization.StoreTokenExpiry("2001-01-01T00:00:00Z");

        Assert.Null(authorization.GetStoredAccessToken());
        // The message about the missing refresh token appears only as the editor loop ticks, so
        // Pump runs the loop until it shows up; the token is still null afterward.
        session.Pump(() => session.log.Contains("No refresh token available"));
        Assert.Null(authorization.GetStoredAccessToken());
    }
}
