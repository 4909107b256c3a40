using UnityEngine;

/// <summary>
/// A rectangle on the map in SVG coordinates: position is its corner, size its extent.
/// </summary>
public class MeRect : MapItem
{
    public Vector2 position;
    public Vector2 size;
    public float rotation;
}
