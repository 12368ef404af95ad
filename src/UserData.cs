/*
 * Serializable record holding an id and two name strings.
 */
using System;

[Serializable]
public class UserData
{
    public string id;
    public string name;
    public string secondName;
}
