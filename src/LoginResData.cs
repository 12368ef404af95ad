/*
 * Holds a token and a nested UserData, which is Serializable so JsonUtility can fill it.
 */
using System;

[Serializable]
public class LoginResData
{
    public string token;
    public UserData data;
}
