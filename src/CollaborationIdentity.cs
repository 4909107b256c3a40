using System;
using System.Text.RegularExpressions;
using UnityEngine;

// Stable per-machine collaboration authorship. Multiple in-game accounts on
// one device intentionally share this identity. Item IDs also include a random
// suffix so backups and machines do not collide.
public static class CollaborationIdentity
{
    const string UserKey = "rwrme.collaboration.userId";
    const string LocalKey = "rwrme.collaboration.localId";

    public static string UserId { get { return PlayerPrefs.GetString(UserKey, ""); } }

    public static bool IsValidUserId(string value)
    {
        // \A and \z anchor the whole string, so the ID is 1 to 64 characters and a trailing
        // newline is rejected.
        return value != null && Regex.IsMatch(value, @"\A[A-Za-z0-9][A-Za-z0-9_.-]{0,63}\z");
    }

    public static void SetUserId(string value)
    {
        if (!IsValidUserId(value)) throw new ArgumentException("User ID: 1-64 ASCII letters, digits, dots, underscores or hyphens; start with a letter or digit.");
        PlayerPrefs.SetString(UserKey, value);
        PlayerPrefs.Save();
    }

    public static string NewItemSuffix()
    {
        string user = UserId;
        if (!IsValidUserId(user))
        {
            // With no valid user ID set, fall back to a per-device ID that is generated once and
            // persisted, so later items share it.
            user = PlayerPrefs.GetString(LocalKey, "");
            if (!IsValidUserId(user))
            {
                user = "local-" + Guid.NewGuid().ToString("N");
                PlayerPrefs.SetString(LocalKey, user);
                PlayerPrefs.Save();
            }
        }
        // Example result: "_u_dev01_" followed by 32 hex digits.
        return "_u_" + user + "_" + Guid.NewGuid().ToString("N");
    }
}
