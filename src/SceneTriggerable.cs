/*
 * Something that runs and then calls onComplete.
 */
using System;
using UnityEngine;

public abstract class SceneTriggerable : MonoBehaviour
{   
	public abstract void Trigger(Action onComplete = null);
}
