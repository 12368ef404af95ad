/*
 * Serializable username and password pair, fit for JsonUtility.ToJson as a body.
 */
using System;

[Serializable]
public class LoginRequest
{
    public string username;
    public string password;
}
