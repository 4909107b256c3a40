/*
 * Unit tests for the collaboration rules that need no server: building the work-line tree with
 * collapse and search, deciding when a saved workspace is restored and saving it to disk, tracking
 * merge choices across new plans, and checking user ids and new-item suffixes. Small helpers build
 * branches, files and conflicts with only the fields each rule reads, and collapse results into
 * strings so a whole tree compares in one assertion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class CollaborationRulesTests
{
    static CollaborationPanel.Branch[] Lines(params string[] names) =>
        names.Select(n => new CollaborationPanel.Branch { name = n, head = "h" }).ToArray();

    /// <summary>
    /// Each row becomes depth, name and a "+" when it has children, so "1dev01/a+" is dev01/a at
    /// depth 1 with children below it.
    /// </summary>
    static string Rows(IEnumerable<CollaborationBranchTree.Row> rows) =>
        string.Join(" ", rows.Select(r => r.depth + r.branch.name + (r.hasChildren ? "+" : "")));

    [Fact]
    public void BranchTreeNestsUnderExistingLinesCollapsesAndSearches()
    {
        // The input is unordered, yet the tree comes out sorted by name with each line under its
        // nearest existing ancestor line: dev01/c/d sits under dev01 because there is no dev01/c
        // line, and solo/b stays at depth 0 because there is no solo line.
        var lines = Lines("main", "dev01/a/x", "dev01", "dev01/a", "solo/b", "dev01/c/d");
        Assert.Equal("0dev01+ 1dev01/a+ 2dev01/a/x 1dev01/c/d 0main 0solo/b",
            Rows(CollaborationBranchTree.Build(lines, new HashSet<string>(), "")));
        // Collapsing dev01/a hides dev01/a/x, but dev01/a keeps its "+" marker.
        Assert.Equal("0dev01+ 1dev01/a+ 1dev01/c/d 0main 0solo/b",
            Rows(CollaborationBranchTree.Build(lines, new HashSet<string> { "dev01/a" }, "")));
        // A search flattens the result to depth 0, matches case-insensitively ("01/A" finds
        // dev01/a and dev01/a/x but not dev01) and shows children of the collapsed dev01.
        Assert.Equal("0dev01/a 0dev01/a/x", Rows(CollaborationBranchTree.Build(lines, new HashSet<string> { "dev01" }, "01/A")));
    }

    static CollaborationPanel.MapFile File(string path, string text) =>
        new CollaborationPanel.MapFile { path = path, content = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text)) };

    [Fact]
    public void WorkspaceRestoresOnlyUnsubmittedEditsAndRoundTrips()
    {
        var files = new[] { File("b.svg", "1"), File("a.svg", "2") };
        // The baseline is taken over the reversed file list, so the check at the end of this block
        // expects the digest not to depend on file order.
        string baseline = CollaborationWorkspaceStore.Digest(files.Reverse().ToArray());
        var edited = new CollaborationPanel.Workspace
        {
            checkout = new CollaborationPanel.Checkout { branch = "main", head = "h1", digest = "other" }, files = files
        };
        // Restore happens only for a non-null, unsubmitted workspace whose files differ from the
        // checkout's digest, and only when the second argument is false.
        Assert.True(CollaborationWorkspaceStore.ShouldRestore(edited, false));
        Assert.False(CollaborationWorkspaceStore.ShouldRestore(edited, true));
        Assert.False(CollaborationWorkspaceStore.ShouldRestore(null, false));
        edited.submitted = true;
        Assert.False(CollaborationWorkspaceStore.ShouldRestore(edited, false));
        edited.submitted = false;
        edited.checkout.digest = baseline;
        Assert.False(CollaborationWorkspaceStore.ShouldRestore(edited, false));

        // A detached checkout is keyed as branch@head.
        Assert.Equal("main@h1", CollaborationWorkspaceStore.Key(new CollaborationPanel.Checkout { branch = "main", detached = true, head = "h1" }));
        // The parent folders do not exist yet, so Load must give null and Save must create them.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "dev01", "feature.json");
        Assert.Null(CollaborationWorkspaceStore.Load(path));
        CollaborationWorkspaceStore.Save(path, edited);
        // Saving twice must still leave exactly one file in the folder.
        CollaborationWorkspaceStore.Save(path, edited);
        var loaded = CollaborationWorkspaceStore.Load(path);
        Assert.Equal(baseline, loaded.checkout.digest);
        Assert.Equal(new[] { "b.svg", "a.svg" }, loaded.files.Select(f => f.path));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));
        // A workspace with no checkout or files is refused.
        Assert.Throws<ArgumentException>(() => CollaborationWorkspaceStore.Save(path, new CollaborationPanel.Workspace()));
    }

    static CollaborationMergeConflict Conflict(string key, bool resolved = false) =>
        new CollaborationMergeConflict { key = key, path = key, resolved = resolved };

    [Fact]
    public void MergeSessionChoosesResetsAndFollowsNewPlans()
    {
        var session = new CollaborationMergeSession("l", "r");
        // Before any plan is accepted there is nothing to choose for, so no resolution is
        // recorded.
        session.Choose("left");
        Assert.Empty(session.Resolutions);

        session.Accept(new CollaborationMergePlan { conflicts = new[] { Conflict("b", true), Conflict("c"), Conflict("a") } });
        // Accept selects the first unresolved conflict in plan order, so "c" and not "a"; "b" is
        // already resolved.
        Assert.Equal("c", session.selectedKey);
        session.Choose("custom", "ü");
        Assert.False(session.validated);
        // Custom text is kept as base64 of its UTF-8 bytes; "ü" checks that a multi-byte character
        // survives.
        Assert.Equal(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("ü")), session.Resolutions.Single().content);
        session.selectedKey = "a";
        session.Choose("delete");
        // Resolutions come back sorted by key, so "a" comes before "c" although it was chosen
        // later.
        Assert.Equal(new[] { "a", "c" }, session.Resolutions.Select(r => r.key));
        session.Reset();
        // Reset clears only the selected conflict's choice, which is "a" here.
        Assert.Equal(new[] { "c" }, session.Resolutions.Select(r => r.key));

        // A plan that no longer lists "c" drops its choice and moves the selection.
        session.detail = new CollaborationMergeDetail { key = "a" };
        // "c" is not in the new plan, so its choice is dropped, the selection moves to "a", and
        // the detail stays because its key still matches.
        session.Accept(new CollaborationMergePlan { conflicts = new[] { Conflict("d", true), Conflict("a") } });
        Assert.Empty(session.Resolutions);
        Assert.Equal("a", session.selectedKey);
        Assert.NotNull(session.detail);
        Assert.True(session.validated);

        // Once a commit has been attempted, Choose records nothing.
        session.attempted = true;
        session.Choose("right");
        Assert.Empty(session.Resolutions);
    }

    [Fact]
    public void UserIdsAreOneTo64SafeCharactersAndNameNewItems()
    {
        // A fresh data folder means no saved user id, so the first suffix uses the local form.
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Assert.True(CollaborationIdentity.IsValidUserId("dev.01_a-b"));
        Assert.True(CollaborationIdentity.IsValidUserId(new string('a', 64)));
        // Rejected in turn: null, empty, a leading hyphen, a space, a trailing newline, 65
        // characters and a non-ASCII letter.
        foreach (string bad in new[] { null, "", "-dev", "dev 01", "dev01\n", new string('a', 65), "dév" })
            Assert.False(CollaborationIdentity.IsValidUserId(bad));
        Assert.Throws<ArgumentException>(() => CollaborationIdentity.SetUserId("-dev"));

        string local = CollaborationIdentity.NewItemSuffix();
        Assert.Matches("^_u_local-[0-9a-f]{32}_[0-9a-f]{32}$", local);
        // The first 41 characters are "_u_local-" (9) plus 32 hex digits (9 + 32 = 41); they
        // repeat across calls, while the last 32 hex digits change.
        Assert.Equal(local.Substring(0, 41), CollaborationIdentity.NewItemSuffix().Substring(0, 41));
        CollaborationIdentity.SetUserId("dev01");
        // Once a user id is set, it replaces the local part and only one 32-hex part follows it.
        Assert.Matches("^_u_dev01_[0-9a-f]{32}$", CollaborationIdentity.NewItemSuffix());
    }
}
