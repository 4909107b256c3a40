/*
 * Pulls terrain toward a target height with a round brush painted into MetaMap's preview
 * heightmap, and commits the result to the terrain when the stroke ends. startUse saves an undo
 * checkpoint that includes the heightmap and picks the terrain. Each drag step blends the pixels
 * under the cursor and hands the touched rectangle to Syncer as a preview. updateVisPart
 * separately sizes the cursor marker to the brush footprint and moves it onto the terrain under
 * the mouse.
 */
using System;
using UnityEngine;

public class HeightBush : Tool
{
    private Terrain currentTerrain;
    /// <summary>
    /// Brush diameter in heightmap pixels; height is the target in the 0 to 1 range that results
    /// are clamped to, and hardness is the falloff exponent.
    /// </summary>
    public float range = 10f;
    public float height = 0.5f;
    public float hardness = 1f;

    public HeightBush(string name) : base(name) {
        visPart = ToolController.instance.heightChangerVisPart;
    }

    public override void updateVisPart()
    {
        if (ToolController.instance.ToolVisPartInstance == null) return;

        Terrain activeTerrain = Terrain.activeTerrain;
        if (activeTerrain == null || activeTerrain.terrainData == null) return;

        TerrainData data = activeTerrain.terrainData;
        Vector3 size = data.size;
        int res = data.heightmapResolution;
        // World spacing between heightmap samples; Max stops a resolution of 1 from dividing by
        // zero.
        float stepX = size.x / Mathf.Max(1, res - 1);
        float stepZ = size.z / Mathf.Max(1, res - 1);
        // Rounds to the pixel width the brush covers: range 10 gives radius 5 and diameter 10, and
        // range 7 gives radius 4 and diameter 8.
        float diameter = 2f * Mathf.CeilToInt(range * 0.5f);
        ToolController.instance.ToolVisPartInstance.transform.localScale = new Vector3(diameter * stepX, 1f, diameter * stepZ);

        Camera cam = ToolController.instance.orthographicCamera != null ? ToolController.instance.orthographicCamera : Camera.main;
        if (cam == null) return;

        RaycastHit[] hits = Physics.RaycastAll(cam.ScreenPointToRay(Input.mousePosition), Mathf.Infinity);
        if (hits == null || hits.Length == 0) return;
        // RaycastAll returns hits unordered, so they are sorted nearest first and the marker snaps
        // to the first terrain hit, passing objects above it.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null) continue;
            if (hit.collider.GetComponent<Terrain>() != null || hit.collider is TerrainCollider)
            {
                ToolController.instance.ToolVisPartInstance.transform.position = hit.point;
                return;
            }
        }
    }

    public override void startUse(Vector3 position, GameObject hitObject)
    {
        CtrlZer.instance.checkPointWithHeightmap();
        // Without any terrain the stroke is ignored, although a checkpoint was already saved, and
        // OnDragging then does nothing because currentTerrain stays null.
        currentTerrain = (hitObject != null) ? hitObject.GetComponentInChildren<Terrain>() : null;
        if (currentTerrain == null) currentTerrain = Terrain.activeTerrain;
        if (currentTerrain == null) return;

        ApplyHeightBrush(position, true);
    }

    public override void OnDragging(Vector3 currentPosition)
    {
        if (currentTerrain == null) return;
        ApplyHeightBrush(currentPosition, false);
    }

    private void ApplyHeightBrush(Vector3 worldPos, bool isStart)
    {
        MetaMap.instance.EnsurePreTerrain();
        GrayScaleImage data = MetaMap.instance.m_preTerrain.data;

        Terrain terrain = currentTerrain ?? Terrain.activeTerrain;
        if (terrain == null) return;

        // When an importer exists its page size is used, so the cursor maps to pixels relative to
        // the imported page rather than to the terrain size.
        float mapWidth = (MapImporter.instance != null) ? MapImporter.instance.pageWorldX : terrain.terrainData.size.x;
        float mapHeight = (MapImporter.instance != null) ? MapImporter.instance.pageWorldZ : terrain.terrainData.size.z;

        int texRes = data.Width;
        Vector3 relativePos = worldPos - terrain.transform.position;
        // Example: texRes 512, mapWidth 1024 and a relative x of 256 give pixel 128; clamping
        // keeps an off-map cursor on the edge pixel.
        int cursorX = Mathf.Clamp((int)(relativePos.x / mapWidth * texRes), 0, texRes - 1);
        int cursorY = Mathf.Clamp((int)(relativePos.z / mapHeight * texRes), 0, texRes - 1);
        Vector2Int pos = new Vector2Int(cursorX, cursorY);

        int radius = Mathf.CeilToInt(range / 2f);
        int minX = Mathf.Max(0, pos.x - radius);
        int maxX = Mathf.Min(texRes - 1, pos.x + radius);
        int minY = Mathf.Max(0, pos.y - radius);
        int maxY = Mathf.Min(texRes - 1, pos.y + radius);

        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                float dist = Vector2.Distance(new Vector2(x, y), new Vector2(pos.x, pos.y)) / radius;
                if (dist <= 1.0f)
                {
                    // Influence runs from 1 at the centre to 0 at the rim, and a hardness above 1
                    // narrows the peak. Example: hardness 1 and dist 0.5 give influence 0.5, so a
                    // pixel at 0.2 with target 0.5 becomes 0.35.
                    float influence = Mathf.Pow(1.0f - dist, hardness);
                    float originalHeight = data[y, x];
                    float newHeight = originalHeight * (1 - influence) + height * influence;
                    data[y, x] = Mathf.Clamp01(newHeight);
                }
            }
        }

        if (Syncer.instance != null)
        {
            Syncer.instance.ApplyBrushHeightPreview(minX, minY, maxX, maxY);
        }
    }

    public override void EndUse()
    {
        // Preview edits reach the terrain only on release.
        if (Syncer.instance != null) Syncer.instance.ApplyPreHeightToTerrain();
    }
}
