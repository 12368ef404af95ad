/*
 * Serializable entry holding an id, a name and an isAllowed flag.
 */
using System;

[Serializable]
public class FloorValue
{
    public string id;
    public string name;
    public bool isAllowed;
}
