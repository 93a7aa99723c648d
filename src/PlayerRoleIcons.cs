/*
 * Asset that maps role names to an icon sprite and a name-tag text color, looked up by the exact
 * role string.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "PlayerRoleIcons", menuName = "Scriptable Objects/PlayerRoleIcons")]
public class PlayerRoleIcons : ScriptableObject
{
    [Serializable]
    public class RoleIcon
    {
        public string role;
        public Sprite sprite;
        public Color textColor;
    }

    [SerializeField]
    private RoleIcon[] _roleIcons;

    public RoleIcon[] RoleIcons => _roleIcons;

    public Sprite GetIconForRole(string role)
    {
        if (_roleIcons == null || string.IsNullOrEmpty(role))
            return null;

        // Array.Find returns the first match or null, so an unknown role gives a null sprite.
        var match = Array.Find(_roleIcons, r => r.role == role);
        return match?.sprite;
    }

    public Color GetNameTagColorForRole(string role)
    {
        // When data is missing or the role is unknown, the fallback is white at 60% opacity.
        if (_roleIcons == null || string.IsNullOrEmpty(role))
            return new Color(1f, 1f, 1f, 0.6f);

        var match = Array.Find(_roleIcons, r => r.role == role);
        return match?.textColor ?? new Color(1f, 1f, 1f, 0.6f);
    }
}
