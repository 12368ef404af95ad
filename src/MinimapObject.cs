using System;
using UnityEngine;

public class MinimapObject : MonoBehaviour
{
	[SerializeField] private Sprite icon;
	[SerializeField] private Color color = Color.white;
	[SerializeField] private Vector2 size = new Vector2(16, 16);
	[SerializeField] private bool isChangingSizeWithZoom = false;
	[SerializeField] private bool hideWhenOnEdge = true;
	[SerializeField] private int zIndex = 0;
	[SerializeField] private bool isRotating = false;

	public Sprite Icon => icon;
	public Color Color => color;
	public Vector2 Size => size;
	public bool IsChangingSizeWithZoom => isChangingSizeWithZoom;

	public bool HideWhenOnEdge => hideWhenOnEdge;	
	public int ZIndex => zIndex;
	public bool IsRotating => isRotating;

	/// <summary>
	/// Requires a Minimap to exist in the scene before any MinimapObject is enabled.
	/// </summary>
	private void OnEnable()
	{		
		// We don't need to load the map here, because we assume that it will be already loaded when the game objects are being loaded.
		Minimap.Instance.Subscribe(this);
	}

	private void OnDisable()
	{
		// We assume if the minimap manager doesn't exist anymore, we are losing the scene.
		if (!Minimap.Instance)
		{
			return;
		}

		Minimap.Instance.Unsubscribe(this);
	}	
}
