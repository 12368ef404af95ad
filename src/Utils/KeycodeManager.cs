using System.Collections.Generic;
using UnityEngine;

namespace Utils
{
    /// <summary>
    /// The keyboard bindings of the kiosk's actions: chat send and focus, and the red-envelope game's
    /// start, stop and bag picks.
    /// </summary>
    public static class KeycodeManager
    {
        public enum ActionType
        {
            SendMessage,
            FocusInputField,
            StartAngpao,
            StopAngpao,
            AngpaoLeft,
            AngpaoMiddle,
            AngpaoRight
        }

        private static readonly Dictionary<ActionType, KeyCode> Bindings = new Dictionary<ActionType, KeyCode>
        {
            { ActionType.SendMessage, KeyCode.Return },
            { ActionType.FocusInputField, KeyCode.Tab },
            { ActionType.StartAngpao, KeyCode.Space },
            { ActionType.StopAngpao, KeyCode.B },
            { ActionType.AngpaoLeft, KeyCode.J },
            { ActionType.AngpaoMiddle, KeyCode.K },
            { ActionType.AngpaoRight, KeyCode.L }
        };

        public static KeyCode GetBinding(ActionType action)
        {
            return Bindings.TryGetValue(action, out KeyCode key) ? key : KeyCode.None;
        }
    }
}
