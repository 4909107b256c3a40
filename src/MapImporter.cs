using UnityEngine;

public class MapImporter : MonoBehaviour
{
    public static MapImporter instance;
    // World size of the map page: the 2048-wide SVG page is 1024 world units.
    public float pageWorldX = 1024f;
    public float pageWorldZ = 1024f;

    private void Awake()
    {
        instance = this;
    }
}
