/*
 * Smears terrain heights along with the cursor. Each drag step blends every pixel in a square
 * around the current cursor toward the pixel at the same offset from the previous cursor, dragging
 * features in the direction of motion. Like the height brush, it edits the preview heightmap,
 * saves an undo checkpoint at start and commits to the terrain on release.
 */
using UnityEngine;

public class HeightSmudge : Tool
{
    private Terrain currentTerrain;
    private Vector3 lastPos;
    public float range = 10f;
    public float strength = 0.3f;

    public HeightSmudge(string name) : base(name) { }

    public override void startUse(Vector3 position, GameObject hitObject)
    {
        CtrlZer.instance.checkPointWithHeightmap();
        currentTerrain = Terrain.activeTerrain;
        lastPos = position;
    }

    public override void OnDragging(Vector3 currentPos)
    {
        MetaMap.instance.EnsurePreTerrain();
        GrayScaleImage data = MetaMap.instance.m_preTerrain.data;

        Terrain terrain = currentTerrain ?? Terrain.activeTerrain;
        if (terrain == null) return;

        float mapWidth = (MapImporter.instance != null) ? MapImporter.instance.pageWorldX : terrain.terrainData.size.x;
        float mapHeight = (MapImporter.instance != null) ? MapImporter.instance.pageWorldZ : terrain.terrainData.size.z;

        int texRes = data.Width;
        Vector3 localCur = currentPos - terrain.transform.position;
        Vector3 localLast = lastPos - terrain.transform.position;
        // These indices are not clamped: the destination square is clipped by the min and max
        // bounds, and sources outside the map are skipped below.
        int curX = (int)(localCur.x / mapWidth * texRes);
        int curY = (int)(localCur.z / mapHeight * texRes);
        int lastX = (int)(localLast.x / mapWidth * texRes);
        int lastY = (int)(localLast.z / mapHeight * texRes);

        int radius = Mathf.CeilToInt(range / 2f);
        int minX = Mathf.Max(0, curX - radius);
        int maxX = Mathf.Min(texRes - 1, curX + radius);
        int minY = Mathf.Max(0, curY - radius);
        int maxY = Mathf.Min(texRes - 1, curY + radius);

        // Each axis runs away from the previous cursor, so every source is read before it is written.
        int stepY = lastY < curY ? -1 : 1, stepX = lastX < curX ? -1 : 1;
        for (int y = stepY < 0 ? maxY : minY; y >= minY && y <= maxY; y += stepY)
        {
            for (int x = stepX < 0 ? maxX : minX; x >= minX && x <= maxX; x += stepX)
            {
                // The source sits at the same offset from the previous cursor. Moving from x=10 to
                // x=12 makes pixel 15 take 30% from pixel 13 and keep 70% of its own value at
                // strength 0.3.
                int srcY = lastY + (y - curY);
                int srcX = lastX + (x - curX);
                if (srcY >= 0 && srcY < texRes && srcX >= 0 && srcX < texRes)
                {
                    data[y, x] = Mathf.Lerp(data[y, x], data[srcY, srcX], strength);
                }
            }
        }

        if (Syncer.instance != null) Syncer.instance.ApplyBrushHeightPreview(minX, minY, maxX, maxY);
        // The next step then smears only the motion made since this one.
        lastPos = currentPos;
    }

    public override void EndUse()
    {
        if (Syncer.instance != null) Syncer.instance.ApplyPreHeightToTerrain();
    }
}
