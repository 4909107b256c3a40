using UnityEngine;

/// <summary>
/// SVG map coordinates against world ones: the 2048-wide SVG page is 1024 world units, and SVG y
/// runs against world z. The world-side Vector2 holds (x, z).
/// </summary>
public static class MathOfRwrme
{
    public static Vector2 SvgPosToU3dPos(Vector2 svg)
    {
        return new Vector2(svg.x / 2f, (2048f - svg.y) / 2f);
    }

    public static Vector2 U3dPosToSvgPos(Vector2 xz)
    {
        return new Vector2(xz.x * 2f, 2048f - xz.y * 2f);
    }

    public static Vector2 U3dPosToSvgPos(Vector3 position)
    {
        return U3dPosToSvgPos(new Vector2(position.x, position.z));
    }
}
