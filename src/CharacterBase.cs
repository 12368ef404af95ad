using UnityEngine;

/// <summary>
/// An avatar in the floor: the participant it stands for, set by PlayerFactory when it spawns.
/// </summary>
public abstract class CharacterBase : UserIdBase
{
}
