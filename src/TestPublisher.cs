/*
 * Publishes one fixed text message through the controller assigned in the Inspector, and logs an
 * error instead when that reference is unset.
 */
using UnityEngine;
using LiveKit.Proto;
using Utils;
using static Utils.CustomLogger;

public class TestPublisher : MonoBehaviour
{
    [SerializeField]
    private LivekitController livekitController;
    private LoggerColor loggerColor = LoggerColor.Orange;

    private void Update()
    {
    }

    private void PublishTestMessage()
    {
        if (livekitController == null)
        {
            CustomLogger.LogError(this, "LivekitController reference is not set in the Inspector.", loggerColor);
            return;
        }

        livekitController.PublishDataToRoom(
            "Hello, how are you",
            "user_enter_message"
        );

        CustomLogger.Log(this, "Published message via PublishDataToRoom.", loggerColor);
    }
}
