using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The map in memory: its items, the wall and mesh types they refer to, and the working heightmap
/// that the height tools edit before Syncer writes it to the terrain.
/// </summary>
public class MetaMap : MonoBehaviour
{
    public static MetaMap instance;

    [System.Serializable]
    public class Layer
    {
        public List<MapItem> mapItems = new List<MapItem>();
    }

    [System.Serializable]
    public class WallType
    {
        public string name;
        public float depth;
    }

    [System.Serializable]
    public class MeshTemplate
    {
        public string name;
        // Half the mesh's extent along each axis.
        public Vector3 extend;
    }

    public class PreTerrain
    {
        public GrayScaleImage data;
    }

    public Layer defaultLayer = new Layer();
    public List<WallType> wallTypes = new List<WallType>();
    public List<MeshTemplate> meshTemplates = new List<MeshTemplate>();
    public PreTerrain m_preTerrain;

    private void Awake()
    {
        instance = this;
    }

    public IEnumerable<MapItem> EnumerateAllMapItems()
    {
        return defaultLayer.mapItems;
    }

    public void EnsurePreTerrain()
    {
        if (m_preTerrain != null && m_preTerrain.data != null) return;
        Terrain terrain = Terrain.activeTerrain;
        if (terrain == null) return;
        int res = terrain.terrainData.heightmapResolution;
        float[,] heights = terrain.terrainData.GetHeights(0, 0, res, res);
        GrayScaleImage data = new GrayScaleImage(res, res);
        for (int y = 0; y < res; y++)
            for (int x = 0; x < res; x++)
                data[y, x] = heights[y, x];
        m_preTerrain = new PreTerrain { data = data };
    }
}
