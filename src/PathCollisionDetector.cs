/*
 * Scans map layers for two placement problems: cells where three distinct objects of the same kind
 * overlap, and free-space throats narrower than a minimum width. For each layer, items become
 * four-corner footprints: buildings as rotated rectangles, each wall segment as a thickened
 * rectangle, and meshes as rotated boxes. These footprints are rasterized onto a grid bounded by
 * their extent and clamped to the 2048 map edge. Triples are found per kind on separate grids by
 * tracking up to two owner keys per cell. Narrow gaps come from a chamfer distance transform,
 * labelled open regions, and cells that touch two such regions. Both masks are grouped into
 * 8-connected clusters and reported as Issues; ScanCoroutine does the work with yields between
 * stages, and Scan drains it synchronously.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// 路径分析输入侧：扫描指定层 Building / Wall / VM（MeMesh）占地，检出同类「三叠」格与过窄缝。
///
/// 要点：
/// - 占地：Building 用矩形；Wall 按折线逐段加厚成矩形；VM 用 <c>collisionSize</c> 或模板 <c>extend</c>，
///   角点绕 Y 按 <c>-rotation</c> 度旋转。
/// - 三叠：按<strong>物品类型</strong>分批栅格；同一格出现三个不同对象即记，连通聚类后输出中心 + 外接半径圆。
/// - 过窄缝：距离变换 + 只标记「开放区之间」的喉部格，喉部再聚类（避免同一处间距连报一串）。
/// </summary>
public static class PathCollisionDetector
{
    /// <summary>
    /// TripleOverlap issues come from the per-kind overlap grids; NarrowGap issues come from the
    /// throat mask.
    /// </summary>
    public enum IssueKind { TripleOverlap, NarrowGap }

    /// <summary>
    /// One reported cluster, tagged with the layer it was found on.
    /// </summary>
    public sealed class Issue
    {
        public IssueKind Kind;
        public int LayerIndex;
        /// <summary>簇中心（SVG 栅格单位）。</summary>
        public Vector2 SvgCenter;
        /// <summary>外接圆半径（SVG 单位）。</summary>
        public float SvgRadius;
    }

    /// <summary>
    /// Accumulates issues across every scanned layer; the two counters equal the number of issues
    /// added of each kind.
    /// </summary>
    public sealed class ScanResult
    {
        public readonly List<Issue> Issues = new List<Issue>();

        public int TripleClusters;
        public int NarrowClusters;
        /// <summary>
        /// Set to a short status when the scan stops early, otherwise to a summary of both cluster
        /// counts.
        /// </summary>
        public string Message = "";
    }

    public sealed class ScanOptions
    {
        /// <summary>栅格边长（SVG），最小取 0.5。</summary>
        public float CellSizeSvg = DefaultCellSizeSvg;

        /// <summary>最窄可通行宽度（World），按 ×2 换算为 SVG。</summary>
        public float MinWidthWorld = DefaultMinWidthWorld;

        /// <summary>仅处理这些层下标；null = 自动取「至少有一个 Building/Wall/MeMesh」的层。</summary>
        public int[] LayerFilter;

        /// <summary>
        /// Receives a short stage description (layer, step, footprint count) before each stage, if
        /// set.
        /// </summary>
        public System.Action<string> Progress;
    }

    /// <summary>
    /// SVG 地图边长，栅格边界按此夹取。
    /// </summary>
    public const float SvgMapSize = 2048f;

    /// <summary>
    /// At the ×2 conversion this default is 2 SVG units.
    /// </summary>
    public const float DefaultMinWidthWorld = 1f;
    public const float DefaultCellSizeSvg = 2f;

    private enum FootprintKind { Building, Wall, MeMesh }

    /// <summary>
    /// One convex quad, in SVG units, that belongs to a single map object.
    /// </summary>
    private struct Footprint
    {
        /// <summary>
        /// Shared by all segments of one wall, so overlaps between its own segments never count as
        /// different objects; keys start at 1 because 0 marks an empty slot in the grid.
        /// </summary>
        public int OwnerKey;
        public FootprintKind Kind;
        public Vector2[] SvgCorners; // 4 corners
    }

    /// <summary>
    /// Runs the coroutine to completion in one call; each yield return null simply continues, and
    /// the result is captured through the onDone callback.
    /// </summary>
    public static ScanResult Scan(ScanOptions options = null)
    {
        ScanResult final = null;
        var e = ScanCoroutine(options, r => final = r);
        while (e.MoveNext()) { }
        return final ?? new ScanResult { Message = "empty" };
    }

    /// <summary>
    /// Stops early with a message if there is no map or no layer to scan. Otherwise it yields after
    /// each stage so a Unity coroutine can spread the work of each layer over several frames.
    /// onDone is invoked exactly once.
    /// </summary>
    public static IEnumerator ScanCoroutine(ScanOptions options, System.Action<ScanResult> onDone)
    {
        options ??= new ScanOptions();
        var result = new ScanResult();
        if (MetaMap.instance == null || MetaMap.instance.defaultLayer == null)
        {
            result.Message = "no MetaMap";
            onDone?.Invoke(result);
            yield break;
        }

        // Cell size is floored at 0.5 SVG to keep grid dimensions bounded.
        var cell = Mathf.Max(0.5f, options.CellSizeSvg);
        // World width becomes SVG width at ×2, with a floor of 0.1; the default of 1 world gives 2
        // SVG.
        var minWidthSvg = Mathf.Max(0.1f, options.MinWidthWorld * 2f);
        var layers = CollectLayers(options.LayerFilter);
        if (layers.Count == 0)
        {
            result.Message = "no layers";
            onDone?.Invoke(result);
            yield break;
        }

        for (var li = 0; li < layers.Count; li++)
        {
            var layer = layers[li];
            options.Progress?.Invoke($"layer {layer} ({li + 1}/{layers.Count}) collect");
            var footprints = CollectFootprints(layer);
            yield return null;
            // Layers with no usable footprints are skipped without building a grid.
            if (footprints.Count == 0) continue;

            options.Progress?.Invoke($"layer {layer} rasterize ({footprints.Count} boxes)");
            // This grid covers all footprint kinds together and supplies the occupancy used for
            // narrow-gap detection; the triple checks build their own per-kind grids.
            if (!TryBuildGrid(footprints, cell, out var gw, out var gh, out var originX, out var originY,
                    out var occupied, out var ownerA, out var ownerB, out var tripleMask))
            {
                continue;
            }

            yield return null;
            // Triples are checked only for Building and MeMesh footprints, so walls add to
            // occupancy but never to triple counts.
            result.TripleClusters += DetectSameTypeTriples(
                footprints, FootprintKind.Building, cell, layer, result.Issues, options.Progress);
            yield return null;
            result.TripleClusters += DetectSameTypeTriples(
                footprints, FootprintKind.MeMesh, cell, layer, result.Issues, options.Progress);
            yield return null;

            // 过窄缝（距离变换）
            options.Progress?.Invoke($"layer {layer} narrow");
            // A cell is free when no footprint of any kind covers its center.
            var free = new bool[gw * gh];
            for (var i = 0; i < free.Length; i++) free[i] = occupied[i] == 0;
            var clearance = ChamferDistance(free, gw, gh, cell);
            // With the default settings, minWidthSvg is 2, so throats need a clearance below 1 and
            // open areas need at least 2.
            var narrowLim = minWidthSvg * 0.5f;
            var openLim = minWidthSvg;
            // Open regions smaller than 8 cells are discarded, so tiny pockets cannot make a cell
            // look like a throat.
            var openLabel = LabelOpenComponents(free, clearance, openLim, gw, gh, minCells: 8);
            var throatMask = MarkThroats(free, clearance, narrowLim, openLabel, gw, gh);
            // Neighbouring throat cells merge into one issue, so a single tight passage is
            // reported once rather than cell by cell.
            result.NarrowClusters += ClusterAndEmit(
                throatMask, gw, gh, originX, originY, cell, layer, IssueKind.NarrowGap, result.Issues);
            yield return null;

            occupied = null;
        }

        result.Message = $"triple {result.TripleClusters}, narrow {result.NarrowClusters}";
        onDone?.Invoke(result);
    }

    // ---------------------------------------------------------------------
    // 层与占地收集
    // ---------------------------------------------------------------------
    private static List<int> CollectLayers(int[] filter)
    {
        // SortedSet removes duplicate indices and returns the layers in ascending order.
        var set = new SortedSet<int>();
        if (filter != null && filter.Length > 0)
        {
            // A non-empty filter replaces auto-detection; negative indices are dropped, so a
            // filter of only negatives yields no layers.
            foreach (var i in filter)
                if (i >= 0) set.Add(i);
            return set.ToList();
        }

        // Relies on MetaMap.instance, which ScanCoroutine checks for null before it calls this
        // method.
        foreach (var item in MetaMap.instance.EnumerateAllMapItems())
        {
            if (item is Building || item is Wall || item is MeMesh) set.Add(item.layerIndex);
        }
        return set.ToList();
    }

    /// <summary>每个「对象实例」一个唯一 ownerKey，保证同一根 wall / 同一块 building 内部自相交不会被当成不同种。</summary>
    private static List<Footprint> CollectFootprints(int layer)
    {
        var list = new List<Footprint>();
        // Keys are scoped per layer through the "L<layer>|" prefix, and the same id always returns
        // the same key within this call.
        var ownerIds = new Dictionary<string, int>(System.StringComparer.Ordinal);
        var nextOwner = 1;

        int KeyOf(string id)
        {
            // An empty id gets a name built from the current counter, which has not been used yet,
            // so every anonymous object receives its own fresh key.
            if (string.IsNullOrEmpty(id)) id = "_anon_" + nextOwner;
            var k = "L" + layer + "|" + id;
            if (!ownerIds.TryGetValue(k, out var v))
            {
                v = nextOwner++;
                // The counter stops at 65534, which keeps keys within the ushort range the grid
                // stores.
                if (nextOwner > 65534) nextOwner = 65534;
                ownerIds[k] = v;
            }
            return v;
        }

        foreach (var item in MetaMap.instance.EnumerateAllMapItems())
        {
            if (item == null || item.layerIndex != layer) continue;

            if (item is Building building)
            {
                list.Add(new Footprint
                {
                    OwnerKey = KeyOf(building.id),
                    Kind = FootprintKind.Building,
                    SvgCorners = MeRectSvgCorners(building),
                });
                continue;
            }

            if (item is MeMesh mesh)
            {
                var corners = MeMeshSvgCorners(mesh);
                if (corners == null) continue;
                list.Add(new Footprint
                {
                    OwnerKey = KeyOf(mesh.id),
                    Kind = FootprintKind.MeMesh,
                    SvgCorners = corners,
                });
                continue;
            }

            if (item is Wall wall)
            {
                var owner = KeyOf(wall.id);
                // The default thickness is 1; a wall type whose name matches the wall material
                // overrides it with its depth, floored at 0.5. The value is used as a
                // half-thickness, so the drawn band is twice as wide.
                var thick = 1f;
                if (MetaMap.instance.wallTypes != null)
                {
                    var wt = MetaMap.instance.wallTypes.FirstOrDefault(t => t.name == wall.material);
                    if (wt != null) thick = Mathf.Max(0.5f, wt.depth);
                }
                // Walls with fewer than two points produce no footprint.
                if (wall.positionLine != null && wall.positionLine.Count >= 2)
                {
                    // Each consecutive pair of points becomes its own rectangle; for example, a
                    // 4-point line yields 3 footprints, all with the same owner key.
                    for (var i = 0; i < wall.positionLine.Count - 1; i++)
                    {
                        var a = wall.positionLine[i];
                        var b = wall.positionLine[i + 1];
                        list.Add(new Footprint
                        {
                            OwnerKey = owner,
                            Kind = FootprintKind.Wall,
                            SvgCorners = SegmentRectCorners(a, b, thick),
                        });
                    }
                }
            }
        }
        return list;
    }

    /// <summary>两叠必须来自不同对象（ownerKey）。</summary>
    private static int CountDistinctOwners(List<Footprint> footprints)
    {
        // Counts distinct objects in the subset; a kind needs at least three before a triple is
        // possible.
        var owners = new HashSet<int>();
        for (var i = 0; i < footprints.Count; i++) owners.Add(footprints[i].OwnerKey);
        return owners.Count;
    }

    /// <summary>
    /// 只在同一 <see cref="FootprintKind"/> 内部数叠数，避免不同类型互相抵消。
    /// </summary>
    private static int DetectSameTypeTriples(
        List<Footprint> all,
        FootprintKind kind,
        float cell,
        int layer,
        List<Issue> issues,
        System.Action<string> progress)
    {
        // Filtering first means only footprints of this kind share a grid, so for example a
        // building and two meshes never form a triple.
        var subset = new List<Footprint>();
        for (var i = 0; i < all.Count; i++)
        {
            if (all[i].Kind == kind) subset.Add(all[i]);
        }
        var distinctOwners = CountDistinctOwners(subset);
        // Any kind other than Building is labelled "mesh" in progress messages.
        var kindName = kind == FootprintKind.Building ? "building" : "mesh";
        if (distinctOwners < 3)
        {
            progress?.Invoke($"layer {layer} triple/{kindName} skip (owners={distinctOwners}<3)");
            return 0;
        }

        progress?.Invoke($"layer {layer} triple/{kindName} (owners={distinctOwners})");
        // Only the triple mask of this per-kind grid is used; the occupancy and owner arrays are
        // discarded.
        if (!TryBuildGrid(subset, cell, out var gw, out var gh, out var originX, out var originY,
                out _, out _, out _, out var tripleMask))
        {
            return 0;
        }

        return ClusterAndEmit(tripleMask, gw, gh, originX, originY, cell, layer, IssueKind.TripleOverlap, issues);
    }

    private static Vector2[] MeRectSvgCorners(MeRect r)
    {
        // The rectangle's position is converted to Unity space, the offsets are applied there, and
        // each corner is converted back to SVG.
        var c = MathOfRwrme.SvgPosToU3dPos(r.position);
        var xz = new Vector2(r.size.x * 0.5f, r.size.y * 0.5f);
        // Before rotation the quad spans from the position to half the size along +X and half the
        // size along -Z.
        var local = new[]
        {
            new Vector3(0, 0, 0),
            new Vector3(xz.x, 0, 0),
            new Vector3(xz.x, 0, -xz.y),
            new Vector3(0, 0, -xz.y),
        };
        // Rotating about Y by the negated angle matches the mesh convention in MeMeshSvgCorners.
        var q = Quaternion.Euler(0, -r.rotation, 0);
        var out4 = new Vector2[4];
        for (var i = 0; i < 4; i++)
        {
            var w = q * local[i];
            out4[i] = MathOfRwrme.U3dPosToSvgPos(c + new Vector2(w.x, w.z));
        }
        return out4;
    }

    private static Vector2[] MeMeshSvgCorners(MeMesh m)
    {
        // 局部 XZ 半跨度（未旋转）。
        Vector3 halfExtent = Vector3.one;
        // Half extents come from the explicit collision size when reCollision is set. Otherwise
        // they come from the named template's extend. A templated mesh with an empty template_ref
        // keeps the default of 1, while a missing template or an untemplated mesh gives no
        // footprint.
        if (m.reCollision)
        {
            halfExtent = m.collisionSize;
        }
        else if (MetaMap.instance != null && m.templated && !string.IsNullOrEmpty(m.template_ref))
        {
            var tpl = MetaMap.instance.meshTemplates?.FirstOrDefault(x => x.name == m.template_ref);
            if (tpl != null) halfExtent = tpl.extend;
            else return null;
        }
        else if (!m.templated)
        {
            return null;
        }

        // Only X and Z are used, giving a 2×x by 2×z box centred on the mesh position.
        var x = halfExtent.x;
        var z = halfExtent.z;
        var center = m.position;
        // The angle is negated before the standard 2D rotation. For example, rotation 90 gives
        // cs≈0 and sn=-1, so local (x, 0) maps to (0, -x).
        var rad = -m.rotation * Mathf.Deg2Rad;
        var cs = Mathf.Cos(rad);
        var sn = Mathf.Sin(rad);
        var local = new Vector2[]
        {
            new(-x, -z),
            new(x, -z),
            new(x, z),
            new(-x, z),
        };
        var out4 = new Vector2[4];
        for (var i = 0; i < 4; i++)
        {
            var lx = local[i].x;
            var lz = local[i].y;
            // Standard counter-clockwise rotation matrix applied to each local corner before it is
            // offset by the center.
            var rx = cs * lx - sn * lz;
            var rz = sn * lx + cs * lz;
            out4[i] = center + new Vector2(rx, rz);
        }
        return out4;
    }

    private static Vector2[] SegmentRectCorners(Vector2 a, Vector2 b, float halfThickSvg)
    {
        var dir = (b - a);
        var len = dir.magnitude;
        // A segment with both ends almost at the same point becomes an axis-aligned square of side
        // 2×half-thickness around the point, which avoids dividing by a near-zero length.
        if (len < 1e-4f)
        {
            return new[]
            {
                a + new Vector2(-halfThickSvg, -halfThickSvg),
                a + new Vector2(halfThickSvg, -halfThickSvg),
                a + new Vector2(halfThickSvg, halfThickSvg),
                a + new Vector2(-halfThickSvg, halfThickSvg),
            };
        }
        // Perpendicular unit vector scaled to the half-thickness; for a segment along +X with
        // half-thickness 1, n is (0, 1).
        var n = new Vector2(-dir.y, dir.x) / len * halfThickSvg;
        // The corners are ordered so they walk around the rectangle, which the convex point test
        // requires.
        return new[]
        {
            a + n,
            a - n,
            b - n,
            b + n,
        };
    }

    // ------------------------------------------------------------------
    // 栅格化（SVG 平面）
    // ------------------------------------------------------------------
    private static bool TryBuildGrid(
        List<Footprint> footprints,
        float cell,
        out int gw,
        out int gh,
        out float originX,
        out float originY,
        out byte[] occupied,
        out ushort[] ownerA,
        out ushort[] ownerB,
        out bool[] tripleMask)
    {
        // The grid bounds come from the union of every footprint corner.
        var minX = float.MaxValue;
        var minY = float.MaxValue;
        var maxX = float.MinValue;
        var maxY = float.MinValue;
        foreach (var fp in footprints)
        {
            foreach (var c in fp.SvgCorners)
            {
                minX = Mathf.Min(minX, c.x);
                minY = Mathf.Min(minY, c.y);
                maxX = Mathf.Max(maxX, c.x);
                maxY = Mathf.Max(maxY, c.y);
            }
        }
        // Bounds are padded by one cell on each side and then clamped to the [0, 2048] map square.
        minX = Mathf.Clamp(minX - cell, 0f, SvgMapSize);
        minY = Mathf.Clamp(minY - cell, 0f, SvgMapSize);
        maxX = Mathf.Clamp(maxX + cell, 0f, SvgMapSize);
        maxY = Mathf.Clamp(maxY + cell, 0f, SvgMapSize);

        // Dimensions are rounded up and capped at 1024 cells per axis. For example, cell 2 over a
        // 100-unit span gives 50 cells, while a 2048 span at the 0.5 minimum cell size is capped
        // at 1024. Past the cap, cells near the far edge fall outside the grid.
        gw = Mathf.Clamp(Mathf.CeilToInt((maxX - minX) / cell), 1, 1024);
        gh = Mathf.Clamp(Mathf.CeilToInt((maxY - minY) / cell), 1, 1024);
        originX = minX;
        originY = minY;

        var n = gw * gh;
        occupied = new byte[n];
        ownerA = new ushort[n];
        ownerB = new ushort[n];
        tripleMask = new bool[n];

        // Rasterization order only affects which owner ends up in slot A or B, not whether a
        // triple is flagged.
        foreach (var fp in footprints)
        {
            RasterizeQuad(fp.SvgCorners, fp.OwnerKey, originX, originY, cell, gw, gh, occupied, ownerA, ownerB, tripleMask);
        }
        // Always succeeds with the shown logic; callers pass non-empty footprint lists.
        return true;
    }

    private static void RasterizeQuad(
        Vector2[] corners,
        int owner,
        float ox,
        float oy,
        float cell,
        int gw,
        int gh,
        byte[] occupied,
        ushort[] ownerA,
        ushort[] ownerB,
        bool[] triple)
    {
        // The quad's bounding box limits which cells are tested.
        var minX = corners[0].x;
        var maxX = corners[0].x;
        var minY = corners[0].y;
        var maxY = corners[0].y;
        for (var i = 1; i < 4; i++)
        {
            minX = Mathf.Min(minX, corners[i].x);
            maxX = Mathf.Max(maxX, corners[i].x);
            minY = Mathf.Min(minY, corners[i].y);
            maxY = Mathf.Max(maxY, corners[i].y);
        }
        // Cell indices are clamped to the grid, so parts of a footprint outside the grid land on
        // border cells only if a border cell center lies inside the quad.
        var x0 = Mathf.Clamp(Mathf.FloorToInt((minX - ox) / cell), 0, gw - 1);
        var x1 = Mathf.Clamp(Mathf.FloorToInt((maxX - ox) / cell), 0, gw - 1);
        var y0 = Mathf.Clamp(Mathf.FloorToInt((minY - oy) / cell), 0, gh - 1);
        var y1 = Mathf.Clamp(Mathf.FloorToInt((maxY - oy) / cell), 0, gh - 1);
        // Keys above 65535 or below 0 are clamped before they are stored.
        var own = (ushort)Mathf.Clamp(owner, 0, 65535);
        for (var gy = y0; gy <= y1; gy++)
        {
            for (var gx = x0; gx <= x1; gx++)
            {
                // A cell counts as covered only when its center lies inside the quad, so
                // footprints smaller than a cell may mark nothing.
                var px = ox + (gx + 0.5f) * cell;
                var py = oy + (gy + 0.5f) * cell;
                if (!PointInConvexQuad(corners, new Vector2(px, py))) continue;
                var idx = gy * gw + gx;
                occupied[idx] = 1;
                // Each cell remembers its first two distinct owners. A third owner that differs
                // from both sets the triple flag, while a repeat of either stored owner changes
                // nothing. For example, owners 5, 5, 7, 9 produce A=5, B=7, then a triple.
                if (ownerA[idx] == 0) ownerA[idx] = own;
                else if (ownerA[idx] != own && ownerB[idx] == 0) ownerB[idx] = own;
                else if (ownerA[idx] != own && ownerB[idx] != own) triple[idx] = true;
            }
        }
    }

    private static bool PointInConvexQuad(Vector2[] q, Vector2 p)
    {
        // Checks that the point is on the same side of all four edges, whichever winding the
        // corners use.
        var sign = 0f;
        for (var i = 0; i < 4; i++)
        {
            var a = q[i];
            var b = q[(i + 1) % 4];
            var cross = (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
            // The first edge's cross product sets the reference side. Later edges fail only when
            // they disagree and are not within 1e-5 of zero, so points on an edge count as inside.
            if (i == 0) sign = cross;
            else if ((cross >= 0f) != (sign >= 0f) && Mathf.Abs(cross) > 1e-5f) return false;
        }
        return true;
    }

    // ------------------------------------------------------------------
    // 连通簇聚类 → Issue（中心 + 外接半径）
    // ------------------------------------------------------------------
    private static int ClusterAndEmit(
        bool[] mask,
        int gw,
        int gh,
        float ox,
        float oy,
        float cell,
        int layer,
        IssueKind kind,
        List<Issue> issues)
    {
        var clusters = 0;
        // Cells are marked as visited when queued, so each mask cell joins exactly one cluster.
        var used = new bool[mask.Length];
        var queue = new Queue<int>();
        // Breadth-first flood fill from each unvisited mask cell, using 8-connectivity, so
        // diagonal contact joins clusters.
        for (var start = 0; start < mask.Length; start++)
        {
            if (!mask[start] || used[start]) continue;
            queue.Clear();
            queue.Enqueue(start);
            used[start] = true;
            var sumX = 0f;
            var sumY = 0f;
            var count = 0;
            var minPx = float.MaxValue;
            var maxPx = float.MinValue;
            var minPy = float.MaxValue;
            var maxPy = float.MinValue;
            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                var gx = cur % gw;
                var gy = cur / gw;
                var px = ox + (gx + 0.5f) * cell;
                var py = oy + (gy + 0.5f) * cell;
                sumX += px;
                sumY += py;
                count++;
                minPx = Mathf.Min(minPx, px);
                maxPx = Mathf.Max(maxPx, px);
                minPy = Mathf.Min(minPy, py);
                maxPy = Mathf.Max(maxPy, py);
                for (var dy = -1; dy <= 1; dy++)
                {
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dy == 0) continue;
                        var nx = gx + dx;
                        var ny = gy + dy;
                        if (nx < 0 || ny < 0 || nx >= gw || ny >= gh) continue;
                        var ni = ny * gw + nx;
                        if (!mask[ni] || used[ni]) continue;
                        used[ni] = true;
                        queue.Enqueue(ni);
                    }
                }
            }
            if (count == 0) continue;
            clusters++;
            // The center is the mean of the member cell centers in SVG units.
            var cx = sumX / count;
            var cy = sumY / count;
            // The radius is half the larger bounding-box side plus one cell. A single cell gives
            // radius = cell; three cells in a row with cell 2 span 4, giving radius 4.
            var radius = 0.5f * Mathf.Max(maxPx - minPx, maxPy - minPy) + cell;
            issues.Add(new Issue
            {
                Kind = kind,
                LayerIndex = layer,
                SvgCenter = new Vector2(cx, cy),
                SvgRadius = Mathf.Max(cell, radius),
            });
        }

        return clusters;
    }

    // ------------------------------------------------------------------
    // 过窄缝：
    //   1) chamfer 距离：d[i] = 到最近占地格的近似距离（SVG）
    //   2) free 且 d≥openLim=minWidth 的格子做连通分量，过小的分量丢弃
    //   3) 喉部：自身 free 且 d&lt;narrowLim=minWidth/2，5×5 邻域内见到≥2 个不同开放分量
    //   4) 喉部再用同一聚类输出 Issue（中心 + 外接半径）
    // ------------------------------------------------------------------
    private static float[] ChamferDistance(bool[] free, int gw, int gh, float cell)
    {
        // Two-pass chamfer transform: each free cell ends with the approximate distance to the
        // nearest occupied cell center.
        var d = new float[gw * gh];
        // Occupied cells are sources at 0; free cells start at 1e8. If nothing is occupied, every
        // free cell stays at 1e8.
        for (var i = 0; i < d.Length; i++) d[i] = free[i] ? 1e8f : 0f;

        // 正向
        for (var y = 0; y < gh; y++)
            for (var x = 0; x < gw; x++)
            {
                var id = y * gw + x;
                if (!free[id]) continue;
                var v = d[id];
                // The forward pass pulls values from the left, top, and both upper diagonals.
                // Orthogonal steps cost one cell and diagonal steps cost cell×1.414, so with cell
                // 2 a free cell next to an occupied one gets 2 and a diagonal neighbour gets about
                // 2.83.
                if (x > 0) v = Mathf.Min(v, d[id - 1] + cell);
                if (y > 0) v = Mathf.Min(v, d[id - gw] + cell);
                if (x > 0 && y > 0) v = Mathf.Min(v, d[id - gw - 1] + cell * 1.414f);
                if (x + 1 < gw && y > 0) v = Mathf.Min(v, d[id - gw + 1] + cell * 1.414f);
                d[id] = v;
            }
        // 反向
        for (var y = gh - 1; y >= 0; y--)
            for (var x = gw - 1; x >= 0; x--)
            {
                // The backward pass mirrors the forward one with the right, bottom, and lower
                // diagonal neighbours, so distances spread in every direction.
                var id = y * gw + x;
                if (!free[id]) continue;
                var v = d[id];
                if (x + 1 < gw) v = Mathf.Min(v, d[id + 1] + cell);
                if (y + 1 < gh) v = Mathf.Min(v, d[id + gw] + cell);
                if (x + 1 < gw && y + 1 < gh) v = Mathf.Min(v, d[id + gw + 1] + cell * 1.414f);
                if (x > 0 && y + 1 < gh) v = Mathf.Min(v, d[id + gw - 1] + cell * 1.414f);
                d[id] = v;
            }
        return d;
    }

    private static int[] LabelOpenComponents(bool[] free, float[] clearance, float openLim, int gw, int gh, int minCells)
    {
        // Labels start at 1; 0 means the cell is not in any kept open region.
        var label = new int[gw * gh]; // 0 = non-component
        var next = 0;
        var queue = new Queue<int>();
        var compSize = new List<int> { 0 };
        for (var i = 0; i < label.Length; i++)
        {
            // Only free cells with clearance of at least openLim seed or join a region, so narrow
            // corridors separate regions.
            if (!free[i] || clearance[i] < openLim || label[i] != 0) continue;
            next++;
            var size = 0;
            queue.Clear();
            queue.Enqueue(i);
            label[i] = next;
            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                size++;
                var gx = cur % gw;
                var gy = cur / gw;
                for (var dy = -1; dy <= 1; dy++)
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dy == 0) continue;
                        var nx = gx + dx;
                        var ny = gy + dy;
                        if (nx < 0 || ny < 0 || nx >= gw || ny >= gh) continue;
                        var ni = ny * gw + nx;
                        if (!free[ni] || clearance[ni] < openLim || label[ni] != 0) continue;
                        label[ni] = next;
                        queue.Enqueue(ni);
                    }
            }
            while (compSize.Count <= next) compSize.Add(0);
            // Component sizes are indexed by label so the cleanup pass can look them up directly.
            compSize[next] = size;
        }
        // 小噪声扫描
        for (var i = 0; i < label.Length; i++)
        {
            // Cells of undersized components are reset to 0; surviving labels keep their original
            // numbers, which can leave gaps in the numbering.
            var c = label[i];
            if (c > 0 && compSize[c] < minCells) label[i] = 0;
        }
        return label;
    }

    private static bool[] MarkThroats(bool[] free, float[] clearance, float narrowLim, int[] openLabel, int gw, int gh)
    {
        var mask = new bool[gw * gh];
        // A radius of 2 gives a 5×5 window around each candidate cell.
        var rad = 2;
        for (var y = 0; y < gh; y++)
        {
            for (var x = 0; x < gw; x++)
            {
                var i = y * gw + x;
                // Candidates are free cells whose clearance is below narrowLim, meaning they are
                // close to an occupied cell.
                if (!free[i] || clearance[i] >= narrowLim) continue;
                var first = 0;
                var second = 0;
                for (var dy = -rad; dy <= rad; dy++)
                    for (var dx = -rad; dx <= rad; dx++)
                    {
                        var nx = x + dx;
                        var ny = y + dy;
                        if (nx < 0 || ny < 0 || nx >= gw || ny >= gh) continue;
                        var lab = openLabel[ny * gw + nx];
                        if (lab == 0) continue;
                        // Records the first label seen and the first label that differs from it;
                        // further labels do not matter.
                        if (first == 0) first = lab;
                        else if (lab != first && second == 0) second = lab;
                    }
                // A cell becomes a throat only when the window touches two different open regions,
                // so a tight spot next to a single open area is not reported.
                if (first != 0 && second != 0) mask[i] = true;
            }
        }
        return mask;
    }
}
