using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Work lines as a tree by name: "a/b" sits under "a" when a work line "a" exists. A search shows
/// the matching lines as a flat list.
/// </summary>
public static class CollaborationBranchTree
{
    public sealed class Row
    {
        public CollaborationPanel.Branch branch;
        public int depth;
        public bool hasChildren;
    }

    public static List<Row> Build(CollaborationPanel.Branch[] branches, ICollection<string> collapsed, string search)
    {
        var sorted = branches.OrderBy(b => b.name, StringComparer.Ordinal).ToList();
        if (!string.IsNullOrEmpty(search))
            return sorted.Where(b => b.name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(b => new Row { branch = b }).ToList();

        var names = new HashSet<string>(sorted.Select(b => b.name), StringComparer.Ordinal);
        // The parent is the longest existing line whose name, followed by '/', starts this one.
        string ParentOf(string name)
        {
            for (int cut = name.LastIndexOf('/'); cut > 0; cut = name.LastIndexOf('/', cut - 1))
                if (names.Contains(name.Substring(0, cut))) return name.Substring(0, cut);
            return null;
        }
        var children = sorted.ToLookup(b => ParentOf(b.name));
        var rows = new List<Row>();
        void Add(CollaborationPanel.Branch branch, int depth)
        {
            rows.Add(new Row { branch = branch, depth = depth, hasChildren = children[branch.name].Any() });
            if (collapsed.Contains(branch.name)) return;
            foreach (var child in children[branch.name]) Add(child, depth + 1);
        }
        foreach (var root in children[null]) Add(root, 0);
        return rows;
    }
}
