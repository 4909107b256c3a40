using UnityEngine;

/// <summary>
/// Writes the working heightmap of MetaMap into the active terrain.
/// </summary>
public class Syncer : MonoBehaviour
{
    public static Syncer instance;

    private void Awake()
    {
        instance = this;
    }

    public void ApplyBrushHeightPreview(int minX, int minY, int maxX, int maxY)
    {
        Terrain terrain = Terrain.activeTerrain;
        if (terrain == null || MetaMap.instance.m_preTerrain == null) return;
        GrayScaleImage data = MetaMap.instance.m_preTerrain.data;
        float[,] heights = new float[maxY - minY + 1, maxX - minX + 1];
        for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
                heights[y - minY, x - minX] = data[y, x];
        terrain.terrainData.SetHeights(minX, minY, heights);
    }

    public void ApplyPreHeightToTerrain()
    {
        if (MetaMap.instance.m_preTerrain == null) return;
        GrayScaleImage data = MetaMap.instance.m_preTerrain.data;
        ApplyBrushHeightPreview(0, 0, data.Width - 1, data.Height - 1);
    }
}
