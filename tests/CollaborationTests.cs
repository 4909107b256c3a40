/*
 * End-to-end tests drive the collaboration panel with text commands (click, type, key, show) sent
 * through Example.Execute, against a CollaborationServer started on a free loopback port for each
 * test instance. A separate HttpClient posts commits and branches directly as user dev02 to stand
 * for other people's work. Run waits until the panel is no longer Busy after each command, so each
 * assertion sees finished requests. Connect, Write, Publish and Node build the command sequences
 * that most tests share, and Dispose stops the server after each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Xunit;

// Each job run through the view's buttons and inputs, against the server replacement.
public class CollaborationTests : IDisposable
{
    readonly CollaborationServer server;
    readonly HttpClient http = new HttpClient();

    public CollaborationTests()
    {
        // Binding to port 0 lets the OS pick a free port; the listener is stopped again so the
        // server can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = CollaborationServer.Start(port, "secret");
        // These headers go on every direct request: the token must match the server's "secret",
        // and X-User marks the posts as another user's work.
        http.DefaultRequestHeaders.Add("Authorization", "Bearer secret");
        http.DefaultRequestHeaders.Add("X-User", "dev02");
        EditorScene.Start();
    }

    public void Dispose() => server.Dispose();

    static CollaborationPanel Panel => EditorScene.Find<CollaborationPanel>();
    /// <summary>
    /// Commands run in order, and each waits until the panel is idle so the next command sees the
    /// finished request; the outputs are joined so callers can search the text of show commands.
    /// </summary>
    static string Run(params string[] lines) => string.Concat(lines.Select(line =>
    {
        string output = Example.Execute(line);
        EditorScene.Until(() => !Panel.Busy);
        return output;
    }));
    static string Map(string path) => File.ReadAllText(Path.Combine(EditorScene.MapFolder, path));
    // The map is edited with the panel closed; opening it again shows the new state.
    static void Write(string path, string text)
    {
        Run("click closeButton");
        File.WriteAllText(Path.Combine(EditorScene.MapFolder, path), text);
        Run("click launcher");
    }

    /// <summary>
    /// The defaults give a valid login; tests override one field at a time to reach each failure.
    /// </summary>
    string Connect(string user = "dev01", string token = "secret", string url = null) => Run("click launcher", "click connectionButton",
        "type serverInput " + (url ?? server.Url), "type projectInput demo", "type userInput " + user, "type tokenInput " + token, "click connectButton");

    // The graph's node of a commit; nodes of one second stand in the order of their ids.
    static string Node(string id) => Example.Controls().First(c => c.Key.EndsWith(".metaLabel")
        && ((TMPro.TMP_Text)c.Value).text.StartsWith(id.Substring(0, 10))).Key.Replace(".metaLabel", ".selectButton");

    string Publish(string message) => Run("type messageInput " + message, "click publishButton");

    // Another user's commit, straight to the server.
    string Post(string path, string json) =>
        http.PostAsync(server.Url + "/projects/demo/" + path, new StringContent(json)).Result.Content.ReadAsStringAsync().Result;

    /// <summary>
    /// Builds a JSON array of entries, each with a path and its text as base64 of the UTF-8 bytes.
    /// </summary>
    static string Files(params (string path, string text)[] files) => "[" + string.Join(",", files.Select(f =>
        "{\"path\":\"" + f.path + "\",\"content\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(f.text)) + "\"}")) + "]";

    [Fact]
    public void LauncherOpensAndEscapeClosesTheTopmostLayer()
    {
        var view = EditorScene.Find<CollaborationView>();
        Run("click launcher");
        Assert.True(view.modal.activeSelf);
        Run("click closeButton");
        Assert.False(view.modal.activeSelf);
        // Escape closes only the topmost layer: first the connection dialog, leaving the modal
        // open, then the modal itself.
        Run("click launcher", "click connectionButton", "key Escape");
        Assert.False(view.connectionDialog.activeSelf);
        Assert.True(view.modal.activeSelf);
        Run("key Escape");
        Assert.False(view.modal.activeSelf);
    }

    [Fact]
    public void ConnectShowsWhyItFailsAndDisconnectForgets()
    {
        // The bad user id is rejected by the local check, the wrong token gets a 401 from the
        // server, and port 1 gives the connection-failure message; the dialog stays open after
        // each failure.
        Connect(user: "-bad");
        Assert.StartsWith("User ID: 1-64", Panel.Status);
        Connect(token: "wrong");
        Assert.Contains("401", Panel.Status);
        Connect(url: "http://127.0.0.1:1");
        Assert.StartsWith("无法连接服务器", Panel.Status);
        Assert.False(Panel.Connected);
        Assert.True(EditorScene.Find<CollaborationView>().connectionDialog.activeSelf);

        // One commit on main means exactly one branch is listed after connecting.
        Post("commits", "{\"branch\":\"main\",\"parent\":\"\",\"message\":\"m\",\"files\":[]}");
        Connect();
        Assert.True(Panel.Connected);
        Assert.Equal("dev01", CollaborationIdentity.UserId);
        Assert.False(EditorScene.Find<CollaborationView>().connectionDialog.activeSelf);
        // The server URL is saved in PlayerPrefs, but the token must not appear in the saved prefs
        // file.
        Assert.Equal(server.Url, PlayerPrefs.GetString("rwrme.collaboration.server"));
        Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(EditorScene.DataFolder, "playerprefs.json")));
        Assert.Single(Panel.Branches);

        Run("click connectionButton", "click disconnectButton");
        Assert.False(Panel.Connected);
        Assert.Empty(Panel.Branches);
        Assert.Empty(Panel.Commits);
    }

    [Fact]
    public void HistoryPagesAndNodesSelectAndAskToLoad()
    {
        string parent = "";
        // Builds a chain of 22 commits on main, each commit's parent being the id returned for the
        // one before it.
        for (int i = 0; i < 22; i++)
            parent = Post("commits", "{\"branch\":\"main\",\"parent\":\"" + parent + "\",\"message\":\"c" + i + "\",\"files\":[]}").Substring(7, 32);
        Connect();
        // The first page holds 20 commits; the more button loads the last 2. content[21] is c0, so
        // the list runs newest first, and a chain of 22 commits has 21 edges.
        Assert.Equal(20, Panel.Commits.Length);
        Run("click historyMoreButton");
        Assert.Equal(22, Panel.Commits.Length);
        Assert.False(Panel.HasMoreHistory);
        Assert.Contains("text content[21].titleLabel: c0", Run("show content[21]"));
        Assert.Equal(21, EditorScene.Find<CollaborationGraphEdges>().edges.Count);

        // The first click only selects the node; a second click on the same node opens the
        // confirmation for loading it.
        Run("click content[3].selectButton");
        Assert.Equal(Panel.Commits[3].id, Panel.SelectedRevision);
        Assert.False(EditorScene.Find<CollaborationView>().confirmationDialog.activeSelf);
        Assert.Contains("载入所选节点", Run("click content[3].selectButton", "show confirmationTitle"));
    }

    [Fact]
    public void WorkLinesNestCollapseFilterAndSelect()
    {
        // One commit on dev01, plus three more branches that point at the same head.
        string head = Post("commits", "{\"branch\":\"dev01\",\"parent\":\"\",\"message\":\"m\",\"files\":[]}").Substring(7, 32);
        foreach (string name in new[] { "dev01/a", "dev01/a/x", "main" })
            Post("branches", "{\"name\":\"" + name + "\",\"head\":\"" + head + "\"}");
        Connect();
        Run("click branchToolsButton");
        string tree = Run("show treeContent");
        // The rows are dev01, dev01/a, dev01/a/x and main, so index 2 is dev01/a/x, indented for
        // depth 2.
        Assert.Contains("text treeContent[2].label:         dev01/a/x", tree);
        // Row 1 is dev01/a; collapsing it hides dev01/a/x.
        Run("click treeContent[1].disclosureButton");
        Assert.DoesNotContain("dev01/a/x", Run("show treeContent"));
        // The upper-case search still matches, and the hit is shown flat at index 0 with no
        // indent.
        Run("type searchInput A/X");
        Assert.Contains("text treeContent[0].label: dev01/a/x", Run("show treeContent"));
        // With the search cleared and dev01/a still collapsed, row 2 is now main.
        Run("type searchInput", "click treeContent[2].selectButton");
        Assert.Equal("main", Panel.SelectedBranch);
        // Selecting a row selects the line, not a node; a second click asks to switch the working
        // copy.
        Assert.False(Panel.SelectionIsNode);
        Assert.Contains("切换工作副本", Run("click treeContent[2].selectButton", "show confirmationTitle"));
    }

    [Fact]
    public void PublishContinuesTheLineOrForksWhenItsBaseMovedOn()
    {
        Connect();
        Write("map.svg", "v1");
        Publish("first");
        string first = Panel.CurrentHead;
        Assert.Equal("main", Panel.CurrentBranch);
        // Right after publishing, nothing is left to submit.
        Assert.False(Panel.CanSubmit);
        Assert.Contains("● 当前", Run("show content[0].stateLabel"));
        Write("map.svg", "v2");
        Publish("second");
        // The second publish continues main, so its only parent is the first commit.
        Assert.Equal(first, Panel.Commits[0].parents.Single());

        // Another user moves main forward, so the third publish cannot continue it and forks into
        // dev01/ plus the first 8 characters of the new head, which also becomes the selection.
        Post("commits", "{\"branch\":\"main\",\"parent\":\"" + Panel.CurrentHead + "\",\"message\":\"theirs\",\"files\":[]}");
        Write("map.svg", "v3");
        Publish("third");
        Assert.Equal("dev01/" + Panel.CurrentHead.Substring(0, 8), Panel.CurrentBranch);
        Assert.Equal(Panel.CurrentHead, Panel.SelectedRevision);
        Assert.Contains("自动分叉", Panel.Status);
    }

    [Fact]
    public void LoadingANodeKeepsTheWorkingCopyAndReturnsToIt()
    {
        // Get latest with nothing loaded yet takes main's head.
        Post("commits", "{\"branch\":\"main\",\"parent\":\"\",\"message\":\"theirs\",\"files\":" + Files(("map.svg", "v0")) + "}");
        Connect();
        // Accepting the confirmation writes v0 from main's head into the map folder.
        Run("click updateButton", "click confirmationAcceptButton");
        Assert.Equal("v0", Map("map.svg"));
        Assert.Equal("main", Panel.CurrentBranch);
        // Each reload is followed by a new Connect before the panel is used again.
        Run("click reloadButton");
        Connect();
        Write("map.svg", "v1");
        Publish("first");
        string first = Panel.CurrentHead;
        Write("map.svg", "v2");
        // extra.txt exists only from the second commit on, so loading the first commit must delete
        // it.
        Write("extra.txt", "x");
        Publish("second");
        string second = Panel.CurrentHead;
        // This edit is never published and must survive the following switches.
        Write("map.svg", "local edit");

        // Loading the first commit writes its files, drops extra.txt, leaves the working copy
        // detached and shows the reload button.
        Run("click " + Node(first), "click switchButton", "click confirmationAcceptButton");
        Assert.Equal("v1", Map("map.svg"));
        Assert.False(File.Exists(Path.Combine(EditorScene.MapFolder, "extra.txt")));
        Assert.True(Panel.IsDetached);
        Assert.Contains("button reloadButton", Run("show reloadButton"));

        // After reloading, the panel is still detached; getting latest then brings back the local
        // edit and ends the detached state.
        Run("click reloadButton");
        Assert.False(Panel.NeedsReload);
        Assert.True(Panel.IsDetached);
        Connect();
        Run("click updateButton", "click confirmationAcceptButton");
        Assert.Equal("local edit", Map("map.svg"));
        Assert.False(Panel.IsDetached);
        Run("click reloadButton");
        Connect();

        // Get latest: the line's newest node, the edits backed up on the node they were made on.
        Post("commits", "{\"branch\":\"main\",\"parent\":\"" + Panel.CurrentHead + "\",\"message\":\"theirs\",\"files\":" + Files(("map.svg", "v4")) + "}");
        Run("click updateButton", "click confirmationAcceptButton");
        Assert.Equal("v4", Map("map.svg"));
        Assert.Equal(Panel.Branches.Single().head, Panel.CurrentHead);
        Run("click reloadButton");
        Connect();
        // Loading the second commit again brings back the edit that was backed up on it.
        Run("click " + Node(second), "click switchButton", "click confirmationAcceptButton");
        Assert.Equal("local edit", Map("map.svg"));
    }

    [Fact]
    public void CreateBranchFromTheCurrentNodeKeepsLocalEdits()
    {
        Connect();
        Write("map.svg", "v1");
        Publish("first");
        Write("map.svg", "v2");
        Publish("second");
        Write("map.svg", "edit");

        // Branching from the current node, content[0], keeps the local edit and needs no reload;
        // the same name again is refused with a 409.
        Run("click content[0].selectButton", "click createButton", "type branchNameInput dev01/feature", "click createConfirmButton");
        Assert.Equal("dev01/feature", Panel.CurrentBranch);
        Assert.Equal("edit", Map("map.svg"));
        Assert.False(Panel.NeedsReload);
        Run("click createButton", "type branchNameInput dev01/feature", "click createConfirmButton");
        Assert.Contains("409", Panel.Status);

        // Branching from the older node, content[1], checks out its files (v1) and asks for a
        // reload.
        Run("click content[1].selectButton", "click createButton", "type branchNameInput old", "click createConfirmButton");
        Assert.Equal("old", Panel.CurrentBranch);
        Assert.Equal("v1", Map("map.svg"));
        Assert.True(Panel.NeedsReload);
    }

    [Fact]
    public void VisualMergeResolvesConflictsAndCommitsOnce()
    {
        // The test later expects this PNG to load with a width of 1.
        byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
        string Png(byte[] b) => "{\"path\":\"tile.png\",\"content\":\"" + Convert.ToBase64String(b) + "\"}";
        // a.txt changes on both sides and tile.png differs by one appended byte, so both conflict;
        // b.txt is new only on the right, which makes the one automatic file.
        string based = Post("commits", "{\"branch\":\"main\",\"parent\":\"\",\"message\":\"base\",\"files\":" + Files(("a.txt", "base")) + "}").Substring(7, 32);
        string left = Post("commits", "{\"branch\":\"main\",\"parent\":\"" + based + "\",\"message\":\"left\",\"files\":["
            + Files(("a.txt", "left")).Trim('[', ']') + "," + Png(png) + "]}").Substring(7, 32);
        string right = Post("commits", "{\"branch\":\"side\",\"parent\":\"" + based + "\",\"message\":\"right\",\"files\":["
            + Files(("a.txt", "right"), ("b.txt", "new")).Trim('[', ']') + "," + Png(png.Concat(new byte[] { 0 }).ToArray()) + "]}").Substring(7, 32);
        Connect();

        // Selecting a node and pressing merge picks one side; doing it again with the other node
        // opens the merge.
        Run("click " + Node(left), "click mergeButton", "click " + Node(right), "click mergeButton");
        var session = Panel.MergeSession;
        Assert.Equal(based, session.plan.ancestor);
        Assert.Equal(1, session.plan.automaticFiles);
        Assert.Equal(new[] { "a.txt", "tile.png" }, session.plan.conflicts.Select(c => c.key));
        Assert.Contains("input merge.leftText = \"left\"", Run("show merge.leftText"));
        // Commit stays disabled while any conflict is unresolved.
        Assert.False(EditorScene.Find<CollaborationMergeDialog>().commitButton.interactable);

        // Reset after apply undoes the custom choice, so both conflicts are unresolved again.
        Run("click merge.customButton", "type merge.customText both", "click merge.applyButton", "click merge.resetButton");
        Assert.Equal(2, session.plan.unresolved);
        // Applying "both" resolves a.txt; conflictContent[1] selects tile.png, whose left side is
        // shown as an image.
        Run("type merge.customText both", "click merge.applyButton", "click merge.conflictContent[1]");
        var dialog = EditorScene.Find<CollaborationMergeDialog>();
        Assert.True(dialog.leftImage.gameObject.activeSelf);
        Assert.Equal(1, dialog.leftImage.texture.width);
        Run("click merge.rightButton");
        Assert.Equal(0, session.plan.unresolved);

        // The first click commits on the server and records the new head; the session stays open
        // until the second click below.
        Run("click merge.commitButton");
        string head = session.completedHead;
        Assert.Equal("main", session.completedBranch);
        // A retry with the same request id answers the same node and makes no second commit.
        string again = Post("merge/commit", "{\"left\":\"" + left + "\",\"right\":\"" + session.right + "\",\"requestId\":\"" + session.requestId + "\"}");
        Assert.Contains(head, again);
        // Splitting on "id" gives one part more than the number of ids, so 4 means base, left,
        // right and a single merge commit.
        Assert.Equal(4, http.GetStringAsync(server.Url + "/projects/demo/commits").Result.Split("\"id\"").Length - 1);

        // The second click closes the session, moves the current head to the merge and writes its
        // files.
        Run("click merge.commitButton");
        Assert.Null(Panel.MergeSession);
        Assert.Equal(head, Panel.CurrentHead);
        Assert.Equal("both", Map("a.txt"));
        Assert.Equal("new", Map("b.txt"));
        // tile.png comes from the right side, one byte longer than the original.
        Assert.Equal(png.Length + 1, File.ReadAllBytes(Path.Combine(EditorScene.MapFolder, "tile.png")).Length);
    }

    [Fact]
    public void EscapeCancelsTheMerge()
    {
        string a = Post("commits", "{\"branch\":\"main\",\"parent\":\"\",\"message\":\"a\",\"files\":[]}").Substring(7, 32);
        Post("commits", "{\"branch\":\"other\",\"parent\":\"\",\"message\":\"b\",\"files\":[]}");
        Connect();
        Run("click content[1].selectButton", "click mergeButton", "click content[0].selectButton", "click mergeButton");
        Assert.NotNull(Panel.MergeSession);
        // The two commits share no ancestor, so the plan's ancestor is empty.
        Assert.Equal("", Panel.MergeSession.plan.ancestor);
        // Escape ends the merge session but leaves the panel's modal open.
        Run("key Escape");
        Assert.Null(Panel.MergeSession);
        Assert.True(EditorScene.Find<CollaborationView>().modal.activeSelf);
    }
}
