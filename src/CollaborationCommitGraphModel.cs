/*
 * Turns a set of commits into a drawable layout: commits are deduplicated by id, put in an order
 * where each child precedes its loaded parents, given lanes, and then joined by edges. The order
 * follows Kahn's algorithm, counting loaded children per commit and releasing a commit once all of
 * them are placed; among released commits the latest created value wins, with ordinal id as
 * tie-break. laneIds records which parent id each lane is waiting for, and a null entry marks a
 * free lane.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// Pure commit-graph layout. Children are placed before their parents, newest
// first; a parent takes the lane reserved for it by the first child that
// references it.
public static class CollaborationCommitGraphModel
{
    public sealed class Row { public CollaborationPanel.Commit commit; public int index; public int lane; }
    public sealed class Edge { public Row child; public Row parent; public int lane; }
    public sealed class Layout
    {
        public readonly List<Row> rows = new List<Row>();
        public readonly List<Edge> edges = new List<Edge>();
        public int lanes = 1;
    }

    public static Layout Build(IEnumerable<CollaborationPanel.Commit> source)
    {
        Layout layout = new Layout();
        // Null commits and empty ids are dropped; for a repeated id only its first occurrence is
        // kept.
        Dictionary<string, CollaborationPanel.Commit> byId = (source ?? Enumerable.Empty<CollaborationPanel.Commit>())
            .Where(c => c != null && !string.IsNullOrEmpty(c.id))
            .GroupBy(c => c.id).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Counts, per commit, how many loaded commits list it as a parent, each child counted
        // once; parents outside the loaded set are ignored.
        Dictionary<string, int> children = byId.Keys.ToDictionary(id => id, _ => 0, StringComparer.Ordinal);
        foreach (CollaborationPanel.Commit commit in byId.Values)
            foreach (string parent in (commit.parents ?? new string[0]).Distinct())
                if (parent != null && children.ContainsKey(parent)) children[parent]++;

        List<CollaborationPanel.Commit> ready = byId.Values.Where(c => children[c.id] == 0).ToList();
        List<string> laneIds = new List<string>();
        Dictionary<string, Row> placed = new Dictionary<string, Row>(StringComparer.Ordinal);
        while (placed.Count < byId.Count)
        {
            CollaborationPanel.Commit current = ready.OrderByDescending(c => c.created).ThenBy(c => c.id, StringComparer.Ordinal).FirstOrDefault();
            // When nothing is ready, as when parent links form a cycle, the first unplaced commit
            // is taken so the loop still ends.
            if (current == null) current = byId.Values.First(c => !placed.ContainsKey(c.id));
            ready.Remove(current);
            // A taken commit may still sit in ready and come up again; skipping it keeps one row
            // per commit.
            if (placed.ContainsKey(current.id)) continue;

            // Uses the lane a child reserved for this commit, else the first free lane, else a new
            // lane on the right, and then frees that slot.
            int lane = laneIds.IndexOf(current.id);
            if (lane < 0) { lane = laneIds.IndexOf(null); if (lane < 0) { lane = laneIds.Count; laneIds.Add(null); } }
            laneIds[lane] = null;
            Row row = new Row { commit = current, lane = lane, index = layout.rows.Count };
            placed[current.id] = row; layout.rows.Add(row); layout.lanes = Math.Max(layout.lanes, lane + 1);

            bool firstNewParent = true;
            foreach (string parent in (current.parents ?? new string[0]).Where(p => !string.IsNullOrEmpty(p)).Distinct())
            {
                if (placed.ContainsKey(parent)) continue;
                if (!laneIds.Contains(parent))
                {
                    // The first unplaced parent keeps the commit's own lane when it needs a
                    // reservation and that lane is free; other parents take the first free lane or
                    // a new one, so a merge in lane 0 with fresh parents P1 and P2 gives P1 lane 0
                    // and P2 lane 1.
                    int reserved = firstNewParent && laneIds[lane] == null ? lane : laneIds.IndexOf(null);
                    if (reserved < 0) { reserved = laneIds.Count; laneIds.Add(null); }
                    laneIds[reserved] = parent;
                    layout.lanes = Math.Max(layout.lanes, reserved + 1);
                }
                firstNewParent = false;
                // Releases the parent once its last loaded child has been placed.
                if (children.ContainsKey(parent) && --children[parent] == 0) ready.Add(byId[parent]);
            }
        }

        foreach (Row row in layout.rows)
            foreach (string parent in (row.commit.parents ?? new string[0]).Where(p => !string.IsNullOrEmpty(p)).Distinct())
                if (placed.TryGetValue(parent, out Row target) && target.index > row.index)
                    layout.edges.Add(new Edge { child = row, parent = target, lane = target.lane });
        return layout;
    }
}
