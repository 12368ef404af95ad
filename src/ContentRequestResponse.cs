/// <summary>
/// Holds a single public contentUrl string value.
/// </summary>
public class ContentRequestResponse
{
    public string contentUrl;
}
