/*
 * Scene-configured settings read through the singleton: the backend address used by AuthManager, a
 * room-name suffix and a server identity string.
 */
using UnityEngine;

public class ConstantsManager : LazySingleton<ConstantsManager>
{
	[SerializeField] private string backendUrl = "http://localhost:8080"; // Default to local backend URL

	public string BackendUrl => backendUrl;

	[Space]
	[SerializeField] private string livekitDataRoomSuffix = "_metaverse_room";
	public string LivekitDataRoomSuffix => livekitDataRoomSuffix;

	[SerializeField] private string serverIdentity = "server";
	public string ServerIdentity => serverIdentity;
}
