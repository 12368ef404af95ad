// The kiosk scene's hooks for the UI pieces and the Android pieces (built in KioskPieces).
using UnityEngine;

public static partial class KioskScene
{
    static partial void BuildUiPieces(GameObject sceneRoot) => KioskPieces.BuildUi(sceneRoot);
    static partial void BuildAndroid(GameObject sceneRoot) => KioskPieces.BuildAndroid(sceneRoot);
}
