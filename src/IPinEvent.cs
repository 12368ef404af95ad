/*
 * Declares one event that hands listeners a texture and a position.
 */
using System;
using UnityEngine;

public interface IPinEvent
{
    event Action<Texture, Vector3> OnTextureSet;
}
