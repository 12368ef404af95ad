using LiveKit;

/// <summary>
/// One entry of the player list.
/// </summary>
public class PlayerListInfo
{
    public Participant participant;
}
