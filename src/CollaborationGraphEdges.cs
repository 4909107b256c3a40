/*
 * Draws every edge it holds as one UI mesh, from the child's dot to the parent's dot, with the
 * nodes' spacing of 28 units per lane and 64 per row. An edge that changes lane follows a cubic
 * Bézier with control points 32 units below the child and 32 above the parent, cut into 12 quads;
 * a same-lane edge is one straight quad.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public sealed class CollaborationGraphEdges : MaskableGraphic
{
    public List<CollaborationCommitGraphModel.Edge> edges = new List<CollaborationCommitGraphModel.Edge>();

    public static Color LaneColor(int lane)
    {
        Color[] colors =
        {
            new Color(0.49f, 0.75f, 1f, 1f), new Color(0.62f, 0.86f, 0.58f, 1f),
            new Color(0.94f, 0.68f, 0.40f, 1f), new Color(0.83f, 0.62f, 0.97f, 1f),
            new Color(0.40f, 0.86f, 0.82f, 1f)
        };
        // Lanes cycle through the five colours, so lane 6 gets the second colour.
        return colors[lane % colors.Length];
    }

    protected override void OnPopulateMesh(VertexHelper helper)
    {
        helper.Clear();
        foreach (CollaborationCommitGraphModel.Edge edge in edges)
        {
            // Points are relative to the content's top edge: child in lane 1, row 3 is at (48,
            // -222).
            Vector2 a = new Vector2(20 + edge.child.lane * 28, -30 - edge.child.index * 64);
            Vector2 b = new Vector2(20 + edge.parent.lane * 28, -30 - edge.parent.index * 64);
            Vector2 previous = a;
            // With both ends in one lane the control points lie on the same vertical line, so a
            // single segment draws the whole curve.
            int segmentCount = edge.child.lane == edge.parent.lane ? 1 : 12;
            Color color = LaneColor(edge.lane);
            for (int i = 1; i <= segmentCount; i++)
            {
                float t = i / (float)segmentCount;
                float u = 1 - t;
                Vector2 control1 = a + Vector2.down * 32f;
                Vector2 control2 = b + Vector2.up * 32f;
                Vector2 point = u * u * u * a + 3f * u * u * t * control1
                              + 3f * u * t * t * control2 + t * t * t * b;
                // Offsetting by half-width 1.25 along the segment's normal gives a 2.5-unit-wide
                // strip.
                Vector2 normal = new Vector2(-(point - previous).y, (point - previous).x).normalized * 1.25f;
                int v0 = helper.currentVertCount;
                helper.AddVert(previous - normal, color, Vector2.zero);
                helper.AddVert(previous + normal, color, Vector2.zero);
                helper.AddVert(point + normal, color, Vector2.zero);
                helper.AddVert(point - normal, color, Vector2.zero);
                // Two triangles cover the quad from the previous point to the current one.
                helper.AddTriangle(v0, v0 + 1, v0 + 2);
                helper.AddTriangle(v0, v0 + 2, v0 + 3);
                previous = point;
            }
        }
    }
}
