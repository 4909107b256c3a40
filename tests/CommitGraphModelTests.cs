/*
 * Checks the commit graph layout. Rows are expected newest first by created value. A commit shares
 * a lane with the child that reserved it. Edges join each child to each parent that was passed in.
 */
using System.Linq;
using Xunit;

public class CommitGraphModelTests
{
    /// <summary>
    /// Builds a commit from an id, a created value and parent ids; a parent id may name a commit
    /// that is not passed to Build.
    /// </summary>
    static CollaborationPanel.Commit C(string id, double created, params string[] parents) =>
        new CollaborationPanel.Commit { id = id, created = created, parents = parents };

    [Fact]
    public void ForkAndMergeGetLanesAndEdges()
    {
        // a <- b <- d (merge of b and c), a <- c; a keeps the lane that c, its first placed child, reserved.
        var layout = CollaborationCommitGraphModel.Build(new[]
        {
            C("a", 1), C("b", 2, "a"), C("c", 3, "a"), C("d", 4, "b", "c")
        });

        Assert.Equal(new[] { "d", "c", "b", "a" }, layout.rows.Select(r => r.commit.id));
        var lane = layout.rows.ToDictionary(r => r.commit.id, r => r.lane);
        Assert.Equal(lane["d"], lane["b"]);
        Assert.NotEqual(lane["d"], lane["c"]);
        Assert.Equal(lane["c"], lane["a"]);
        // The four commits fit in two lanes, with d and b on one lane and c and a on the other.
        Assert.Equal(2, layout.lanes);
        // Edges are expected in child row order, and for the merge d in its own parent order, b
        // before c.
        Assert.Equal(new[] { "d>b", "d>c", "c>a", "b>a" },
            layout.edges.Select(e => e.child.commit.id + ">" + e.parent.commit.id));
    }

    [Fact]
    public void EdgesOnlyToLoadedParents()
    {
        var layout = CollaborationCommitGraphModel.Build(new[] { C("b", 2, "a"), C("c", 3, "b") });
        // Parent a is not loaded, so b gets no edge and both commits share one lane.
        Assert.Equal(new[] { "c>b" }, layout.edges.Select(e => e.child.commit.id + ">" + e.parent.commit.id));
        Assert.Equal(1, layout.lanes);
    }
}
