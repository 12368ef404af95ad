// Stand-in for UnityEngine.Android.Permission: the app's granted runtime permissions. A request asks the
// stand-in user, who answers at once with UserGrants (a host setting, true by default). Forgotten on Engine.Reset.
using System.Collections.Generic;

namespace UnityEngine.Android
{
    public partial struct Permission
    {
        public const string Microphone = "android.permission.RECORD_AUDIO";
        public const string Camera = "android.permission.CAMERA";

        private static readonly HashSet<string> s_granted = new HashSet<string>();

        /// <summary>Stand-in only: what the user answers to the next permission dialogs.</summary>
        public static bool UserGrants { get; set; } = true;

        static Permission() => Engine.Resetting += () => { s_granted.Clear(); UserGrants = true; };

        public static bool HasUserAuthorizedPermission(string permission) => s_granted.Contains(permission);

        public static void RequestUserPermission(string permission)
        {
            if (s_granted.Contains(permission)) return;
            Debug.Log($"Permission dialog: {permission} -> {(UserGrants ? "granted" : "denied")}");
            if (UserGrants) s_granted.Add(permission);
        }
    }
}
