/*
 * Renders the commit history as a scrolling graph: Present builds a layout from the panel's
 * commits with CollaborationCommitGraphModel.Build, splits its edges across edge meshes and places
 * one reused node per row at a fixed 64-unit pitch. LateUpdate calls Resize again whenever the
 * viewport width drifts by more than half a unit. The stored layout is shared by Present and
 * Resize, so Resize does nothing until Present has run once. The last presented selection is
 * remembered so the view scrolls only when it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public sealed class CollaborationCommitGraph : MonoBehaviour
{
    public ScrollRect scroll; public RectTransform content; public CollaborationGraphEdges lines;
    public CollaborationCommitNode nodeTemplate;
    // Extra edge meshes of 500 edges each for histories with many links.
    // Edge meshes and nodes are reused between presentations.
    readonly List<CollaborationGraphEdges> extraLines = new List<CollaborationGraphEdges>();
    readonly List<CollaborationCommitNode> nodes = new List<CollaborationCommitNode>();
    /// <summary>
    /// layout stays null until the first Present; lastWidth is the viewport width used by the last
    /// Resize, and selection is the revision last scrolled to.
    /// </summary>
    CollaborationCommitGraphModel.Layout layout; string selection; float lastWidth;

    public void Present(CollaborationPanel session, Action<string> select, Action activate, bool showWorklines = false, string mergeAnchor = null)
    {
        // Copied into a list so placeholder commits can be appended without touching the session's
        // own collection.
        var commits = session.Commits.ToList();
        // Branch heads, the current head or the selection may lie outside the
        // loaded history; add them as placeholder nodes.
        foreach (string id in session.Branches.Select(b => b.head).Concat(new[] { session.CurrentHead, session.SelectedRevision })
            .Where(id => !string.IsNullOrEmpty(id)).Distinct())
            if (!commits.Any(c => c.id == id))
                commits.Add(new CollaborationPanel.Commit { id = id, message = "较早的节点 · 加载更早提交以查看详情", parents = new string[0] });
        layout = CollaborationCommitGraphModel.Build(commits);
        // The main mesh takes the first 500 edges; any remaining edges go to extra meshes in
        // chunks of 500.
        lines.edges = layout.edges.Take(500).ToList(); lines.SetVerticesDirty();
        // Extra meshes needed: 1201 edges give (1201-1)/500 = 2 extra meshes, for edges 500-999
        // and 1000-1200, while exactly 500 edges give 0; with no edges, -1/500 truncates to 0.
        int chunks = Mathf.Max(0, (layout.edges.Count - 1) / 500);
        for (int c = 0; c < chunks; c++) {
            // A new mesh is cloned from the main one and moved to the first sibling so it draws
            // behind the nodes.
            if (c == extraLines.Count) { var extra = Instantiate(lines, content, false); extra.transform.SetAsFirstSibling(); extraLines.Add(extra); }
            extraLines[c].gameObject.SetActive(true);
            extraLines[c].edges = layout.edges.Skip((c + 1) * 500).Take(500).ToList();
            extraLines[c].SetVerticesDirty();
        }
        for (int c = chunks; c < extraLines.Count; c++) extraLines[c].gameObject.SetActive(false);
        // The template is kept hidden; only its clones show rows.
        nodeTemplate.gameObject.SetActive(false);
        // Ids that some loaded commit names as a parent; a row outside this set has no loaded
        // child and gets the end-node label when worklines are hidden.
        var referenced = new HashSet<string>(commits.SelectMany(c => c.parents ?? new string[0]));
        for (int i = 0; i < layout.rows.Count; i++) {
            if (nodes.Count == i) nodes.Add(Instantiate(nodeTemplate, content, false));
            var row = layout.rows[i]; var node = nodes[i]; node.gameObject.SetActive(true);
            var rt = node.transform as RectTransform;
            // Rows are positioned by hand over the edge mesh, not by layout
            // components.
            rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = Vector2.one; rt.pivot = new Vector2(0f, 1f);
            // Row i fills 60 units starting 64*i below the top, e.g. row 2 spans y -128 to -188,
            // whose centre -158 equals -30 - 2*64 as used by the edge mesh.
            rt.offsetMin = new Vector2(0f, -i * 64 - 60); rt.offsetMax = new Vector2(0f, -i * 64);
            string heads = showWorklines
                ? string.Join("  /  ", session.Branches.Where(b => b.head == row.commit.id).Select(b => b.name))
                : (referenced.Contains(row.commit.id) ? "" : "末端节点");
            // Text begins right of the last lane: with 3 lanes it starts at 3*28+22 = 106.
            node.Present(row, layout.lanes * 28 + 22, CollaborationGraphEdges.LaneColor(row.lane),
                row.commit.id == session.SelectedRevision, row.commit.id == session.CurrentHead,
                heads, !session.Busy, select, activate, row.commit.id == mergeAnchor);
        }
        for (int i = layout.rows.Count; i < nodes.Count; i++) nodes[i].gameObject.SetActive(false);
        Resize();
        // Scroll only when the selection changes, not on every redraw.
        if (selection != session.SelectedRevision) {
            var row = layout.rows.FirstOrDefault(r => r.commit.id == session.SelectedRevision);
            // Puts the selected row about 30% down the viewport, clamped to the scrollable range;
            // row 10 in a 400-high viewport gives 640 - 120 = 520.
            if (row != null) content.anchoredPosition = new Vector2(0f,
                Mathf.Clamp(row.index * 64 - scroll.viewport.rect.height * .3f, 0f, Mathf.Max(0f, content.rect.height - scroll.viewport.rect.height)));
            selection = session.SelectedRevision;
        }
    }
    void LateUpdate() { if (layout != null && Mathf.Abs(lastWidth - scroll.viewport.rect.width) > .5f) Resize(); }
    void Resize() {
        if (layout == null) return;
        lastWidth = scroll.viewport.rect.width;
        // Content is at least viewport-sized, wide enough for every lane plus 390 units of text
        // and tall enough for every row plus an 8-unit margin.
        content.sizeDelta = new Vector2(Mathf.Max(lastWidth, layout.lanes * 28 + 390), Mathf.Max(scroll.viewport.rect.height, layout.rows.Count * 64 + 8));
        lines.rectTransform.sizeDelta = content.sizeDelta;
        foreach (var extra in extraLines) extra.rectTransform.sizeDelta = content.sizeDelta;
    }
}
