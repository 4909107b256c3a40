/*
 * Draws translucent square markers for the path issues that PathCollisionDetector reports, grouped
 * by issue kind. A single instance, created on demand by Ensure, owns a root with two child
 * groups, one for TripleOverlap issues and one for all other kinds. Show clears both groups,
 * builds the two shared materials once, then spawns one flat quad per issue by converting its
 * SVG-space square to world X/Z through MathOfRwrme.SvgPosToU3dPos. The visibility flag is kept
 * apart from the objects so that each Show can apply it again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// 圈乱 / 沟壑 半透明标记。
/// </summary>
public sealed class PathDetectionMarkers : MonoBehaviour
{
    /// <summary>
    /// World height shared by every marker quad, whatever the issue.
    /// </summary>
    private const float OverlayY = 80f;

    /// <summary>最小 R=8 SVG 单位。</summary>
    private const float MinSvgRadius = 8f;

    /// <summary>最小世界方块边长（U3D）。</summary>
    private const float MinWorldEdge = 4f;

    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still refers to this instance.
    /// </summary>
    public static PathDetectionMarkers Instance { get; private set; }

    private Transform _root;
    private Transform _tripleRoot;
    private Transform _narrowRoot;
    private bool _visible = true;

    /// <summary>
    /// Static, so every instance shares them; EnsureMaterials rebuilds one only when it reads as
    /// null.
    /// </summary>
    private static Material _matTriple;
    private static Material _matNarrow;

    private void Awake()
    {
        // A duplicate component destroys its whole GameObject, which keeps one live instance.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        EnsureRoots();
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public static PathDetectionMarkers Ensure()
    {
        if (Instance != null)
        {
            return Instance;
        }

        var go = new GameObject("PathDetectionMarkers");
        return go.AddComponent<PathDetectionMarkers>();
    }

    private void EnsureRoots()
    {
        // A non-null root means the groups already exist, so repeated calls from SetEnabled, Clear
        // and Show don't create duplicate groups.
        if (_root != null)
        {
            return;
        }

        _root = transform;

        var triple = new GameObject("TripleOverlap");
        _tripleRoot = triple.transform;
        _tripleRoot.SetParent(_root, false);

        var narrow = new GameObject("NarrowGap");
        _narrowRoot = narrow.transform;
        _narrowRoot.SetParent(_root, false);
    }

    public void SetEnabled(bool enabled)
    {
        // Stored so that Show can apply the same state after it rebuilds the markers.
        _visible = enabled;
        EnsureRoots();
        _root.gameObject.SetActive(enabled);
    }

    /// <summary>
    /// Needs both the flag and the root's own activeSelf, so a root switched off elsewhere reads as
    /// disabled.
    /// </summary>
    public bool IsEnabled => _visible && _root != null && _root.gameObject.activeSelf;

    public void Clear()
    {
        EnsureRoots();
        ClearChildren(_tripleRoot);
        ClearChildren(_narrowRoot);
    }

    private static void ClearChildren(Transform t)
    {
        if (t == null)
        {
            return;
        }

        // Walks backwards because DestroyImmediate removes the child at once and shifts later
        // indices; edit mode uses DestroyImmediate.
        for (var i = t.childCount - 1; i >= 0; i--)
        {
            var child = t.GetChild(i).gameObject;
            if (Application.isPlaying)
            {
                Destroy(child);
            }
            else
            {
                DestroyImmediate(child);
            }
        }
    }

    public void Show(IReadOnlyList<PathCollisionDetector.Issue> issues)
    {
        EnsureRoots();
        // 先清再显示。
        Clear();

        // Null input leaves the groups empty and does not change whether the root is active.
        if (issues == null)
        {
            return;
        }

        EnsureMaterials();

        foreach (var issue in issues)
        {
            // Any kind other than TripleOverlap goes to the second group with the yellow material
            // and prefix N.
            var parent = issue.Kind == PathCollisionDetector.IssueKind.TripleOverlap ? _tripleRoot : _narrowRoot;
            var mat = issue.Kind == PathCollisionDetector.IssueKind.TripleOverlap ? _matTriple : _matNarrow;
            var prefix = issue.Kind == PathCollisionDetector.IssueKind.TripleOverlap ? "T" : "N";
            // For example, a TripleOverlap issue on layer 3 is named T_L3; names can repeat.
            var name = $"{prefix}_L{issue.LayerIndex}";
            SpawnOverlay(parent, name, issue.SvgCenter, issue.SvgRadius, mat);
        }

        _root.gameObject.SetActive(_visible);
    }

    private static void EnsureMaterials()
    {
        if (_matTriple == null)
        {
            _matTriple = MakeOverlayMaterial(new Color(1f, 0.12f, 0.08f, 0.4f));
        }

        if (_matNarrow == null)
        {
            _matNarrow = MakeOverlayMaterial(new Color(1f, 0.88f, 0.1f, 0.4f));
        }
    }

    /// <summary>常显、双面。</summary>
    private static Material MakeOverlayMaterial(Color color)
    {
        // Hidden/Internal-Colored 可用 _ZTest 恒真 + _Cull 双面
        var shader = Shader.Find("Hidden/Internal-Colored");
        // The shaders are tried in this order.
        if (shader == null)
        {
            shader = Shader.Find("Sprites/Default");
        }

        if (shader == null)
        {
            shader = Shader.Find("Unlit/Color");
        }

        var m = new Material(shader);
        m.color = color;
        if (m.HasProperty("_Color"))
        {
            m.SetColor("_Color", color);
        }

        // Always-pass depth test and no depth write draw markers over scene geometry, where the
        // chosen shader reads these properties.
        m.SetInt("_ZTest", (int)CompareFunction.Always);
        m.SetInt("_ZWrite", 0);

        if (m.HasProperty("_Cull"))
        {
            m.SetInt("_Cull", (int)CullMode.Off);
        }

        // 4000 is the Overlay queue, which renders after the transparent queue.
        m.renderQueue = 4000;
        return m;
    }

    private static void SpawnOverlay(Transform parent, string name, Vector2 svgCenter, float svgRadius, Material mat)
    {
        // overlay 与小圈同在 SVG 空间；R 过小时取下限。
        var sr = Mathf.Max(MinSvgRadius, svgRadius);
        var sMin = svgCenter + new Vector2(-sr, -sr);
        var sMax = svgCenter + new Vector2(sr, sr);
        var pMin = MathOfRwrme.SvgPosToU3dPos(sMin);
        var pMax = MathOfRwrme.SvgPosToU3dPos(sMax);

        // Taking min and max covers a conversion that flips an axis; the converted y is used as
        // world Z.
        var minX = Mathf.Min(pMin.x, pMax.x);
        var maxX = Mathf.Max(pMin.x, pMax.x);
        var minZ = Mathf.Min(pMin.y, pMax.y);
        var maxZ = Mathf.Max(pMin.y, pMax.y);

        // An edge of 2.5 world units is raised to 4.
        var worldW = Mathf.Max(MinWorldEdge, maxX - minX);
        var worldH = Mathf.Max(MinWorldEdge, maxZ - minZ);

        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        go.name = name;
        go.transform.SetParent(parent, false);
        // The primitive quad comes with a collider, which is removed.
        var col = go.GetComponent<Collider>();
        if (col != null)
        {
            if (Application.isPlaying)
            {
                Destroy(col);
            }
            else
            {
                DestroyImmediate(col);
            }
        }

        // A 90° turn about X lays the quad flat and facing up, with its local X along world X and
        // its local Y along world Z, so the scale below maps width and height.
        go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        go.transform.position = new Vector3((minX + maxX) * 0.5f, OverlayY, (minZ + maxZ) * 0.5f);
        go.transform.localScale = new Vector3(worldW, worldH, 1f);

        var ren = go.GetComponent<Renderer>();
        if (ren != null)
        {
            ren.sharedMaterial = mat;
            ren.shadowCastingMode = ShadowCastingMode.Off;
            ren.receiveShadows = false;
        }
    }
}
