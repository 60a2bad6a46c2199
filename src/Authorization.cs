/*
 * Keeps a session's access token, refresh token and expiry in PlayerPrefs. The two tokens are
 * AES-encrypted and Base64-encoded, and the expiry is stored as Unix seconds. Callers save tokens
 * through the public Store methods and read the access token back through GetStoredAccessToken,
 * which decrypts it while it is unexpired. Once the expiry is reached, or none is stored, that
 * read returns null and starts an editor coroutine. The coroutine posts the refresh token, pulls
 * fields from the JSON reply with ExtractToken and saves them through the same Store methods.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Unity.EditorCoroutines.Editor;

/// <summary>
/// JsonUtility only serializes types marked Serializable, and the public field names become the
/// JSON keys of the refresh request body.
/// </summary>
[Serializable]
public class RefreshRequest
{
    public string refresh_token;
    public bool is_web;
}

public class Authorization
{
    /// <summary>
    /// Names of the three PlayerPrefs entries; ClearStoredTokens deletes all three of them.
    /// </summary>
    private const string ACCESS_TOKEN_KEY = "Valnevo_AccessToken";
    private const string REFRESH_TOKEN_KEY = "Valnevo_RefreshToken";
    private const string TOKEN_EXPIRY_KEY = "Valnevo_TokenExpiry";
    /// <summary>
    /// EncryptString and DecryptString both build the AES key from this text. Changing it leaves
    /// tokens stored earlier undecryptable, and DecryptString then returns the stored Base64 text
    /// instead.
    /// </summary>
    private const string ENCRYPTION_KEY = "YOUR_ENCRYPTION_KEY_HERE";
    
    public string ExtractToken(string response, string tokenName)
    {
        // The search pattern is quote, name, quote, colon, quote, which is tokenName.Length + 4
        // characters, so tokenStart lands on the value's first character. For
        // {"access_token":"abc"} the match is at 1 and tokenStart is 1 + 16 = 17; the closing
        // quote is at 20, so "abc" is returned. A missing name makes IndexOf return -1, which
        // leaves tokenStart at tokenName.Length + 3, and the next test rejects that.
        int tokenStart = response.IndexOf("\"" + tokenName + "\":\"") + tokenName.Length + 4;
        if (tokenStart > tokenName.Length + 3)
        {
            int tokenEnd = response.IndexOf("\"", tokenStart);
            // An empty value, whose closing quote sits at tokenStart, also yields null. Only
            // quoted values match, so an unquoted number yields null too.
            if (tokenEnd > tokenStart)
            {
                return response.Substring(tokenStart, tokenEnd - tokenStart);
            }
        }
        return null;
    }
    
    public void StoreAccessToken(string token)
    {
        string encryptedToken = EncryptString(token);
        PlayerPrefs.SetString(ACCESS_TOKEN_KEY, encryptedToken);
        PlayerPrefs.Save();
    }
    
    public void StoreRefreshToken(string token)
    {
        string encryptedToken = EncryptString(token);
        PlayerPrefs.SetString(REFRESH_TOKEN_KEY, encryptedToken);
        PlayerPrefs.Save();
    }
    
    /// <summary>
    /// Parses a date string, or a whole number of seconds from now, and stores its Unix seconds.
    /// Other input throws. A kind other than UTC is read as local time by DateTimeOffset.
    /// </summary>
    public void StoreTokenExpiry(string expiryDate)
    {
        // A whole number is read as seconds from the current local time, so "3600" stores a time
        // one hour ahead.
        DateTime expiry = long.TryParse(expiryDate, out long seconds) ? DateTime.Now.AddSeconds(seconds) : DateTime.Parse(expiryDate);
        long expiryTimestamp = new DateTimeOffset(expiry).ToUnixTimeSeconds();

        // A time at or before the Unix epoch gives zero or less and is not stored, so any earlier
        // expiry stays.
        if (expiryTimestamp > 0)
        {
            PlayerPrefs.SetString(TOKEN_EXPIRY_KEY, expiryTimestamp.ToString());
            PlayerPrefs.Save();
        }
    }
    
    public string GetStoredAccessToken(Action<string> onRefreshComplete = null)
    {
        string storedToken = PlayerPrefs.GetString(ACCESS_TOKEN_KEY, "");
        
        if (string.IsNullOrEmpty(storedToken))
        {
            return null;
        }
        
        // The refresh runs on its own. Its result reaches the caller only through
        // onRefreshComplete, and only when the server returns an access token.
        if (IsTokenExpired())
        {
            // Token is expired, try to refresh it
            EditorCoroutineUtility.StartCoroutineOwnerless(RefreshToken(onRefreshComplete));
            return null; // Return null until refresh completes
        }
        
        return DecryptString(storedToken);
    }
    
    private string GetStoredRefreshToken()
    {
        string storedToken = PlayerPrefs.GetString(REFRESH_TOKEN_KEY, "");
        
        if (string.IsNullOrEmpty(storedToken))
        {
            return null;
        }
        
        return DecryptString(storedToken);
    }
    
    /// <summary>
    /// The test is &gt;=, so the token counts as expired from the stored second itself.
    /// StoreTokenExpiry writes the entry as a decimal long, which is the format long.Parse expects.
    /// </summary>
    private bool IsTokenExpired()
    {
        string expiryString = PlayerPrefs.GetString(TOKEN_EXPIRY_KEY, "");
        
        if (string.IsNullOrEmpty(expiryString))
        {
            return true; // No expiry stored, assume expired
        }
        
        long expiryTimestamp = long.Parse(expiryString);
        long currentTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        return currentTimestamp >= expiryTimestamp;
    }
    
    public void ClearStoredTokens()
    {
        PlayerPrefs.DeleteKey(ACCESS_TOKEN_KEY);
        PlayerPrefs.DeleteKey(REFRESH_TOKEN_KEY);
        PlayerPrefs.DeleteKey(TOKEN_EXPIRY_KEY);
        // Save writes the deletions to disk at once instead of waiting for Unity's own save.
        PlayerPrefs.Save();
    }
    
    /// <summary>
    /// Sends {"refresh_token":..., "is_web":false} to baseUrl + "/refresh". A missing refresh
    /// token, a failed request or a reply without access_token each end the coroutine without
    /// invoking onRefreshComplete.
    /// </summary>
    private IEnumerator RefreshToken(Action<string> onRefreshComplete = null)
    {
        string refreshToken = GetStoredRefreshToken();
        if (string.IsNullOrEmpty(refreshToken))
        {
            Debug.LogWarning("No refresh token available");
            yield break;
        }
        
        RefreshRequest request = new RefreshRequest();
        request.refresh_token = refreshToken;
        request.is_web = false;
        
        string payload = JsonUtility.ToJson(request);
        byte[] jsonData = Encoding.UTF8.GetBytes(payload);
        
        using (UnityWebRequest webRequest = new UnityWebRequest(Requests.baseUrl + "/refresh", "POST"))
        {
            webRequest.uploadHandler = new UploadHandlerRaw(jsonData);
            webRequest.SetRequestHeader("Content-Type", "application/json");
            webRequest.downloadHandler = new DownloadHandlerBuffer();
            
            yield return webRequest.SendWebRequest();
            
            if (webRequest.result == UnityWebRequest.Result.Success)
            {
                string response = webRequest.downloadHandler.text;
                string newAccessToken = ExtractToken(response, "access_token");
                string newRefreshToken = ExtractToken(response, "refresh_token");
                string expiresIn = ExtractToken(response, "expires_in");
                
                // A reply without refresh_token keeps the old refresh token, and one without
                // expires_in keeps the old expiry.
                if (!string.IsNullOrEmpty(newAccessToken))
                {
                    StoreAccessToken(newAccessToken);
                    
                    if (!string.IsNullOrEmpty(newRefreshToken))
                    {
                        StoreRefreshToken(newRefreshToken);
                    }
                    
                    if (!string.IsNullOrEmpty(expiresIn))
                    {
                        StoreTokenExpiry(expiresIn);
                    }
                    
                    onRefreshComplete?.Invoke(newAccessToken);
                }
            }
            else
            {
                Debug.LogError("Token refresh failed: " + webRequest.error);
            }
        }
    }
    
    private string EncryptString(string plainText)
    {
        try
        {
            // PadRight and Substring make the text exactly 32 characters. With ASCII characters
            // that is 32 UTF-8 bytes, which is an AES-256 key.
            byte[] key = Encoding.UTF8.GetBytes(ENCRYPTION_KEY.PadRight(32).Substring(0, 32));
            byte[] iv = new byte[16];
            
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.IV = iv;
                
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
                
                using (var msEncrypt = new System.IO.MemoryStream())
                {
                    // The writer and the CryptoStream must be disposed before ToArray, because
                    // disposing them flushes the final padded block. MemoryStream.ToArray still
                    // works after the stream is closed.
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (var swEncrypt = new System.IO.StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                    }
                    return Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
        }
        catch
        {
            return plainText; // Fallback to plain text if encryption fails
        }
    }
    
    private string DecryptString(string cipherText)
    {
        try
        {
            byte[] key = Encoding.UTF8.GetBytes(ENCRYPTION_KEY.PadRight(32).Substring(0, 32));
            byte[] iv = new byte[16];
            
            // Text that is not Base64 throws here, and the catch below returns it unchanged.
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.IV = iv;
                
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
                
                using (var msDecrypt = new System.IO.MemoryStream(cipherBytes))
                {
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        // StreamReader reads UTF-8 by default, which matches the StreamWriter
                        // default used in EncryptString.
                        using (var srDecrypt = new System.IO.StreamReader(csDecrypt))
                        {
                            return srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
        }
        catch
        {
            return cipherText; // Fallback, will likely cause auth failure but won't crash
        }
    }
}
