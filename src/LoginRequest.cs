/*
 * Serializable login body; is_web stays false unless a caller sets it.
 */
using System;

[Serializable]
public class LoginRequest
{
    public string username;
    public string password;
    public bool is_web = false;
}
