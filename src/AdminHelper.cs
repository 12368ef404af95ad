/*
 * Removes a remote participant from the current room by posting the room name and the
 * participant's identity to a backend endpoint. KickRemoteParticipant checks its inputs at once
 * and hands the request to a coroutine. The coroutine polls the HTTP task each frame and raises
 * OnParticipantRemovedByAdmin only when the request succeeds. The room comes from the
 * BaseConnection on the same GameObject, so that component must be present and connected.
 */
using System;
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(BaseConnection))]
public class AdminHelper : MonoBehaviour
{
    private BaseConnection connection;
    /// <summary>
    /// Raised with the removed user's identity, and only after the backend reports success.
    /// </summary>
    public event Action<string> OnParticipantRemovedByAdmin;

    [Serializable]
    private class RemoveParticipantDto
    {
        public string roomId;
        public string userId;
    }

    private void Awake()
    {
        connection = GetComponent<BaseConnection>();
    }

    /// <summary>Kicks a remote participant via backend API.</summary>
    public void KickRemoteParticipant(string participantIdentity)
    {
        if (participantIdentity == null)
        {
            return;
        }

        // The room's name is sent as its roomId. Without an active room or a non-empty name there
        // is nothing to address, so the kick is abandoned with a warning.
        var room = connection.GetLivekitRoom();
        if (room == null)
        {
            Debug.LogWarning("AdminHelper: No active room to kick from.");
            return;
        }

        var roomId = room.Name;
        if (string.IsNullOrEmpty(roomId))
        {
            Debug.LogWarning("AdminHelper: Could not infer roomId from Room; aborting kick.");
            return;
        }

        var dto = new RemoveParticipantDto
        {
            roomId = roomId,
            userId = participantIdentity
        };

        StartCoroutine(RemoveParticipantRequest(dto));
    }

    private IEnumerator RemoveParticipantRequest(RemoveParticipantDto dto)
    {
  
        var kickReqDto = new LivekitAudioRoomKickRequest
        {
            userId = dto.userId,
            roomId = dto.roomId
        };
        var kickTask = LazySingleton<AuthManager>.Instance.HttpRequest.PostAsync<LivekitTokenResponse, LivekitAudioRoomKickRequest>("livekit/admin/participant/remove", kickReqDto);

        // WaitUntil re-checks once per frame, so the coroutine resumes on the main thread in the
        // frame after the task finishes, whatever its outcome.
        yield return new WaitUntil(() => kickTask.IsCompleted);

        // A refused request (an error status) fails as a faulted or cancelled task does.
        if (kickTask.IsFaulted || kickTask.IsCanceled || !kickTask.Result.IsSuccess)
        {
            Debug.LogWarning($"AdminHelper: Kick request failed: {(kickTask.IsCompletedSuccessfully ? kickTask.Result.ErrorMessage : kickTask.Exception?.Message)}");
            yield break;
        }

        Debug.Log("AudioConnection: Kicked participant of audio room.");
        OnParticipantRemovedByAdmin?.Invoke(dto.userId);
    }
}
