/*
 * Checks the path scan over the default layer's items, on a fresh scene per test. Three buildings,
 * or three meshes, overlapping on one layer form a triple-overlap issue. A wall gap narrower than
 * the passable width forms a narrow-gap issue. The result message counts both kinds. It also
 * checks the markers that show issues and the cyan selection tint.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class PathScanTests
{
    public PathScanTests() => EditorScene.Start();

    /// <summary>
    /// A square building of side size, 20 by default, placed at svg (x, y) on the given layer.
    /// </summary>
    static Building Box(string id, int layer, float x, float y, float size = 20)
    {
        var b = EditorScene.Item<Building>(id, layer, new Vector2(x, y));
        b.size = new Vector2(size, size);
        return b;
    }

    static Wall WallAt(string id, float x0, float x1, float y, string material = "brick")
    {
        // A wall's shape comes from positionLine, so the item's own point is left default; each
        // wall is a horizontal segment at svg y.
        var w = EditorScene.Item<Wall>(id, 1, default);
        w.positionLine.Add(new Vector2(x0, y));
        w.positionLine.Add(new Vector2(x1, y));
        w.material = material;
        return w;
    }

    /// <summary>
    /// A templated mesh whose footprint must come from the named template.
    /// </summary>
    static MeMesh Mesh(string id, float x, float y, string template)
    {
        var m = EditorScene.Item<MeMesh>(id, 1, new Vector2(x, y));
        m.templated = true;
        m.template_ref = template;
        return m;
    }

    [Fact]
    public void ThreeBuildingsOnOneSpotGiveOneTripleIssue()
    {
        // All three 20-unit squares sit on layer 1 and overlap one another, so they give exactly
        // one issue.
        Box("a", 1, 300, 300); Box("b", 1, 305, 305); Box("c", 1, 310, 300);
        var result = PathCollisionDetector.Scan();
        Assert.Equal("triple 1, narrow 0", result.Message);
        var issue = Assert.Single(result.Issues);
        Assert.Equal(PathCollisionDetector.IssueKind.TripleOverlap, issue.Kind);
        Assert.Equal(1, issue.LayerIndex);
        Assert.Equal(new Vector2(315, 312), issue.SvgCenter);
    }

    [Fact]
    public void TriplesNeedThreeOwnersOfOneKindOnOneLayer()
    {
        // c is on layer 2, and a mesh is not a building, so layer 1 holds only two overlapping
        // buildings.
        Box("a", 1, 300, 300); Box("b", 1, 305, 305); Box("c", 2, 310, 300);
        Mesh("m", 315, 312, "tree");
        Assert.Equal("triple 0, narrow 0", PathCollisionDetector.Scan().Message);
        // Mesh size comes from the template, or from collisionSize; an unknown template leaves the mesh out.
        Mesh("n", 318, 312, "tree");
        Mesh("o", 312, 315, "missing");
        // Meshes m and n are only two of one kind, and o's unknown template leaves it out.
        Assert.Equal("triple 0, narrow 0", PathCollisionDetector.Scan().Message);
        var sized = Mesh("p", 330, 330, "missing");
        sized.reCollision = true;
        sized.collisionSize = new Vector3(20, 1, 20);
        // p's collisionSize gives it a footprint without a template, so m, n and p make the one
        // triple.
        Assert.Equal("triple 1, narrow 0", PathCollisionDetector.Scan().Message);
    }

    [Fact]
    public void GapBetweenWallsNarrowerThanPassableIsANarrowIssue()
    {
        // The walls' ends leave one cell between them; the small buildings far off widen the grid
        // so that open areas lie on both sides.
        WallAt("w1", 100, 120, 101); WallAt("w2", 122, 142, 101);
        Box("c", 1, 100, 40, 4); Box("d", 1, 100, 180, 4);
        // The walls end at svg x 120 and restart at 122, a gap of 2 svg or 1 world unit, below the
        // required 2.4.
        var options = new PathCollisionDetector.ScanOptions { MinWidthWorld = 2.4f };
        var result = PathCollisionDetector.Scan(options);
        // x 121 is the middle of the gap between 120 and 122.
        Assert.Contains(result.Issues, i => i.Kind == PathCollisionDetector.IssueKind.NarrowGap && i.SvgCenter == new Vector2(121, 101));
        // Any other narrow spots the grid finds also count, and there are no triples.
        Assert.Equal("triple 0, narrow " + result.Issues.Count, result.Message);

        // A thicker wall type closes the gap's sides into walls too thick for one throat cell.
        MetaMap.instance.wallTypes.Add(new MetaMap.WallType { name = "stone", depth = 3 });
        MetaMap.instance.defaultLayer.mapItems.OfType<Wall>().ToList().ForEach(w => w.material = "stone");
        Assert.DoesNotContain(PathCollisionDetector.Scan(options).Issues, i => i.SvgCenter == new Vector2(121, 101));
    }

    [Fact]
    public void EmptyMapHasNoLayers()
    {
        // With no items there is nothing to scan. The coroutine form reports the same message
        // through its callback once stepped to its end.
        Assert.Equal("no layers", PathCollisionDetector.Scan().Message);
        string message = null;
        var steps = PathCollisionDetector.ScanCoroutine(null, r => message = r.Message);
        while (steps.MoveNext()) { }
        Assert.Equal("no layers", message);
    }

    [Fact]
    public void MarkersShowOneFlatQuadPerIssueAndStayHiddenWhenTurnedOff()
    {
        var issues = new[]
        {
            new PathCollisionDetector.Issue { Kind = PathCollisionDetector.IssueKind.TripleOverlap, LayerIndex = 1, SvgCenter = new Vector2(300, 300), SvgRadius = 10 },
            new PathCollisionDetector.Issue { Kind = PathCollisionDetector.IssueKind.NarrowGap, LayerIndex = 2, SvgCenter = new Vector2(500, 500), SvgRadius = 2 },
        };
        var markers = PathDetectionMarkers.Ensure();
        markers.Show(issues);
        var quads = markers.GetComponentsInChildren<Renderer>();
        // A quad's name is the kind's first letter plus its layer.
        Assert.Equal(new[] { "T_L1", "N_L2" }, quads.Select(q => q.name));
        Assert.All(quads, q => Assert.Null(q.GetComponent<Collider>()));
        Assert.Equal(new Color(1f, 0.12f, 0.08f, 0.4f).ToString(), quads[0].sharedMaterial.color.ToString());
        // svg (300, 300) maps back to world x 300 / 2 = 150 and z (2048 - 300) / 2 = 874, drawn at
        // height 80.
        Assert.Equal(new Vector3(150, 80, 874), quads[0].transform.position);
        Assert.Equal(new Vector3(10, 10, 1), quads[0].transform.localScale);
        // Radius 10 gives scale 10, while radius 2 still shows at 8.
        Assert.Equal(new Vector3(8, 8, 1), quads[1].transform.localScale);

        markers.Clear();
        Assert.Empty(markers.GetComponentsInChildren<Renderer>(true));
        markers.SetEnabled(false);
        markers.Show(issues);
        // Turned off, Show still builds the quads but keeps them inactive.
        Assert.False(markers.IsEnabled);
        var hidden = markers.GetComponentsInChildren<Renderer>(true);
        Assert.Equal(2, hidden.Length);
        Assert.All(hidden, q => Assert.False(q.gameObject.activeInHierarchy));
        // Ensure hands back the existing markers instead of making another.
        Assert.Same(markers, PathDetectionMarkers.Ensure());
    }

    [Fact]
    public void SelectionTintBlendsSiblingsTowardCyanWithoutCompounding()
    {
        var parent = new GameObject("parent");
        var a = GameObject.CreatePrimitive(PrimitiveType.Cube);
        a.transform.SetParent(parent.transform);
        var material = a.GetComponent<Renderer>().sharedMaterial;
        material.color = new Color(1, 0, 0);
        var tint = GameObject.CreatePrimitive(PrimitiveType.Quad);
        tint.transform.SetParent(parent.transform);
        tint.AddComponent<SelectionTint>();

        EngineHost.RunFrame();
        EngineHost.RunFrame();
        var block = new MaterialPropertyBlock();
        a.GetComponent<Renderer>().GetPropertyBlock(block);
        // Red (1, 0, 0) moved 35% toward cyan (0, 1, 1) gives (0.65, 0.35, 0.35).
        Assert.Equal(new Color(0.65f, 0.35f, 0.35f).ToString(), block.GetColor("_Color").ToString());
        Assert.Same(material, a.GetComponent<Renderer>().sharedMaterial);
        // The tint is written to the sibling's property block and leaves the shared material red.
        // Each frame therefore blends from the true color and never from a tinted one.
        Assert.Equal(new Color(1, 0, 0).ToString(), material.color.ToString());
        tint.GetComponent<Renderer>().GetPropertyBlock(block);
        // The tint's own renderer is not tinted.
        Assert.True(block.isEmpty);

        // Deselecting, by disabling or destroying the tint, gives the siblings their own color back.
        var selection = tint.GetComponent<SelectionTint>();
        selection.enabled = false;
        a.GetComponent<Renderer>().GetPropertyBlock(block);
        Assert.Equal(material.color.ToString(), block.GetColor("_Color").ToString());
        selection.enabled = true;
        EngineHost.RunFrame();
        // The tint is re-enabled and a frame is run first, so the destroy case starts from a
        // tinted sibling.
        UnityEngine.Object.Destroy(selection);
        a.GetComponent<Renderer>().GetPropertyBlock(block);
        Assert.Equal(material.color.ToString(), block.GetColor("_Color").ToString());
    }
}
