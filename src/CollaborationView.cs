/*
 * Two cooperating pieces drive the collaboration panel. CollaborationView connects its buttons,
 * inputs and dialogs to a CollaborationPanel controller in Bind. Refresh copies the controller's
 * state into labels and enabled flags, and RenderTree redraws the branch list from a reusable pool
 * of row objects. A single pending confirmation action is shared by the confirmation dialog, the
 * Escape key and the update and switch buttons. CollaborationWorkspaceStore builds workspace keys
 * and a content digest, and uses that digest to decide whether saved local edits should be
 * restored. It saves workspaces through a temporary file and loads them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class CollaborationView : MonoBehaviour
{
    public GameObject modal;
    public GameObject connectionDialog;
    public GameObject createDialog;
    public GameObject confirmationDialog;
    public RectTransform window;
    public RectTransform treeContent;
    public RectTransform details;
    public GameObject branchSidebar;
    public Button branchToolsButton;
    public CollaborationBranchRow rowTemplate;
    public CollaborationCommitGraph commitGraph;
    public CollaborationMergeDialog mergeDialog;
    public Button historyMoreButton;
    public TMP_Text historyHintLabel;
    public Button launcher;
    public Button closeButton;
    public Button connectionButton;
    public Button refreshButton;
    public Button switchButton;
    public Button publishButton;
    public Button updateButton;
    public Button mergeButton;
    public Button createButton;
    public Button reloadButton;
    public Button connectButton;
    public Button disconnectButton;
    public Button connectionCloseButton;
    public Button createConfirmButton;
    public Button createCancelButton;
    public Button confirmationAcceptButton;
    public Button confirmationCancelButton;
    public TMP_InputField serverInput;
    public TMP_InputField projectInput;
    public TMP_InputField userInput;
    public TMP_InputField tokenInput;
    public TMP_InputField searchInput;
    public TMP_InputField messageInput;
    public TMP_InputField branchNameInput;
    public TMP_Text connectionLabel;
    public TMP_Text repositoryLabel;
    public TMP_Text treeEmptyLabel;
    public TMP_Text selectionLabel;
    public TMP_Text selectionStateLabel;
    public TMP_Text detailLabel;
    public TMP_Text currentLabel;
    public TMP_Text statusLabel;
    public TMP_Text createFromLabel;
    public TMP_Text confirmationTitle;
    public TMP_Text confirmationText;
    public TMP_Text confirmationAcceptLabel;
    public TMP_Text switchLabel;
    /// <summary>
    /// Set by Bind and again by every Refresh. While it is null, Update and RenderTree do nothing.
    /// </summary>
    CollaborationPanel controller;
    /// <summary>
    /// Names of branches whose children are hidden, compared ordinally. The set survives re-renders
    /// and is passed to CollaborationBranchTree.Build.
    /// </summary>
    readonly HashSet<string> collapsed = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Pool of row clones reused by position. Rows are never destroyed; rows beyond the visible
    /// count are only deactivated.
    /// </summary>
    readonly List<CollaborationBranchRow> rows = new List<CollaborationBranchRow>();
    /// <summary>
    /// Toggled by branchToolsButton. It shows or hides the branch sidebar and moves the details
    /// panel's left edge.
    /// </summary>
    bool showWorklines;
    /// <summary>
    /// Action waiting for the user to accept the confirmation dialog. Confirm sets it; cancel,
    /// Escape and accept clear it.
    /// </summary>
    Action confirmation;
    /// <summary>
    /// Branch name and unscaled time of the previous row click, kept for double-click detection.
    /// </summary>
    string lastClicked;
    float lastClickTime;
    public bool WorklinesVisible => showWorklines;

    /// <summary>
    /// Each call adds a new set of listeners, so calling it twice would fire every handler twice.
    /// It ends by hiding the template and dialogs and doing a first Refresh.
    /// </summary>
    public void Bind(CollaborationPanel value)
    {
        controller = value;
        launcher.onClick.AddListener(value.Open);
        closeButton.onClick.AddListener(value.Close);
        connectionButton.onClick.AddListener(ShowConnection);
        refreshButton.onClick.AddListener(value.RefreshBranches);
        historyMoreButton.onClick.AddListener(value.LoadMoreHistory);
        // The toggle goes through Refresh rather than RenderTree because the sidebar, the details
        // offsets and the button label all depend on it.
        branchToolsButton.onClick.AddListener(() =>
        {
            showWorklines = !showWorklines;
            Refresh(value);
        });
        switchButton.onClick.AddListener(RequestSwitch);
        publishButton.onClick.AddListener(() => value.Publish(messageInput.text));
        updateButton.onClick.AddListener(() =>
        {
            // Both branches confirm the same UpdateCurrent call. Only the dialog wording changes,
            // depending on whether the checkout is detached.
            if (value.IsDetached)
                Confirm("返回工作副本", "保存此节点上的本地修改，然后返回之前的工作副本。",
                    "保存并返回", value.UpdateCurrent);
            else
                Confirm("获取最新节点", "保存并备份当前地图，然后载入当前工作线的最新节点。尚未提交的本地修改可从备份恢复。",
                    "备份并更新", value.UpdateCurrent);
        });
        mergeButton.onClick.AddListener(value.PickForMerge);
        mergeDialog.Bind(value);
        createButton.onClick.AddListener(() =>
        {
            // Example: with UserId "ann" the name field starts as "ann/feature", and the label
            // shows the selected revision shortened by Short.
            createFromLabel.text = "从节点 " + Short(value.SelectedRevision) + " 创建命名工作线并切换。当前正编辑此节点时会携带本地修改；日常提交无需手动创建。";
            branchNameInput.SetTextWithoutNotify(value.UserId + "/feature");
            createDialog.SetActive(true);
            branchNameInput.Select();
        });
        createConfirmButton.onClick.AddListener(() =>
        {
            // The dialog closes before CreateBranch runs, so it is gone even while the controller
            // is busy.
            createDialog.SetActive(false);
            value.CreateBranch(branchNameInput.text);
        });
        createCancelButton.onClick.AddListener(() => createDialog.SetActive(false));
        connectButton.onClick.AddListener(() => value.Connect(serverInput.text, projectInput.text, userInput.text, tokenInput.text));
        // The token field is blanked so a disconnected session does not leave the secret visible
        // in the field.
        disconnectButton.onClick.AddListener(() => { value.Disconnect(); tokenInput.SetTextWithoutNotify(""); });
        connectionCloseButton.onClick.AddListener(() => connectionDialog.SetActive(false));
        confirmationCancelButton.onClick.AddListener(() => { confirmation = null; confirmationDialog.SetActive(false); });
        confirmationAcceptButton.onClick.AddListener(() =>
        {
            // The pending action is cleared before it is invoked. If the action itself calls
            // Confirm, its new pending action survives instead of being wiped.
            Action action = confirmation;
            confirmation = null; confirmationDialog.SetActive(false); action?.Invoke();
        });
        reloadButton.onClick.AddListener(value.ReloadCurrentScene);
        // Typing in the search box only rebuilds the tree, not the whole view.
        searchInput.onValueChanged.AddListener(_ => RenderTree());
        // The template stays inactive; RenderTree activates each clone it uses.
        rowTemplate.gameObject.SetActive(false);
        connectionDialog.SetActive(false);
        createDialog.SetActive(false);
        confirmationDialog.SetActive(false);
        CoverUiLayout.ApplyLeftBottomButton(launcher.transform as RectTransform, 3);
        Refresh(value);
    }

    void Update()
    {
        // Escape is ignored while the panel is hidden or the controller is busy. Each press closes
        // one layer, in this order: merge session, confirmation, create dialog, connection dialog,
        // then the panel itself.
        if (controller == null || !controller.Visible || controller.Busy || !Input.GetKeyDown(KeyCode.Escape))
            return;
        if (controller.MergeSession != null) controller.CancelVisualMerge();
        else if (confirmationDialog.activeSelf) { confirmation = null; confirmationDialog.SetActive(false); }
        else if (createDialog.activeSelf) createDialog.SetActive(false);
        else if (connectionDialog.activeSelf) connectionDialog.SetActive(false);
        else controller.Close();
    }

    public void ShowConnection()
    {
        // Fields are prefilled from the controller, but the token always starts empty. The Refresh
        // call updates whether the inputs can be edited.
        if (controller == null || controller.Busy) return;
        serverInput.SetTextWithoutNotify(controller.Server);
        projectInput.SetTextWithoutNotify(controller.Project);
        userInput.SetTextWithoutNotify(controller.UserId);
        tokenInput.SetTextWithoutNotify("");
        connectionDialog.SetActive(true);
        Refresh(controller);
    }

    public void HideConnection()
    {
        tokenInput.SetTextWithoutNotify("");
        connectionDialog.SetActive(false);
    }

    /// <summary>
    /// Does nothing while the controller is busy. Otherwise it replaces any earlier pending action.
    /// </summary>
    void Confirm(string title, string text, string accept, Action action)
    {
        if (controller.Busy)
            return;
        confirmationTitle.text = title;
        confirmationText.text = text;
        confirmationAcceptLabel.text = accept;
        confirmation = action;
        confirmationDialog.SetActive(true);
    }

    void RequestSwitch()
    {
        // Reached from the switch button, a branch double-click and the commit graph. The guards
        // stop a switch while disconnected, busy or not allowed.
        if (!controller.Connected || controller.Busy || !controller.CanSwitch) return;
        string label = Short(controller.SelectedRevision);
        Confirm(controller.SelectionIsNode ? "载入所选节点" : "切换工作副本",
            "载入 " + label + "？当前地图会保存到本地工作副本，返回时恢复未提交的修改。\n在此节点编辑后可直接提交；基础节点已有后续时会自动分叉。",
            "保存并载入", controller.SwitchToSelected);
    }

    public void Refresh(CollaborationPanel value)
    {
        controller = value;
        // The modal also stays open when a reload is needed, even if the panel is hidden, so the
        // reload button can still be reached.
        modal.SetActive(value.Visible || value.NeedsReload);
        if (modal.activeSelf)
        {
            // The window is 90% of the canvas width, capped at 1200, and 92% of its height, capped
            // at 860. A 1920×1080 canvas gives 1200×860; a 1000×700 canvas gives 900×644.
            var canvasTransform = window.parent as RectTransform;
            if (canvasTransform != null)
                window.sizeDelta = new Vector2(
                    Mathf.Min(1200, canvasTransform.rect.width * 0.9f),
                    Mathf.Min(860, canvasTransform.rect.height * 0.92f));
        }
        branchSidebar.SetActive(showWorklines);
        // A left offset of 324 leaves room for the branch sidebar when it is shown; otherwise the
        // offset is 20.
        details.offsetMin = new Vector2(showWorklines ? 324 : 20, 112);
        details.offsetMax = new Vector2(-20, -114);
        branchToolsButton.GetComponentInChildren<TMP_Text>().text = showWorklines ? "收起工作线" : "工作线管理";
        branchToolsButton.interactable = !value.Busy;
        mergeButton.gameObject.SetActive(true);
        // idle is the shared condition for actions that touch the remote: connected, not busy and
        // no reload pending.
        bool idle = value.Connected && !value.Busy && !value.NeedsReload;
        launcher.interactable = !value.Busy;
        closeButton.interactable = !value.Busy && !value.NeedsReload;
        connectionButton.interactable = !value.Busy && !value.NeedsReload;
        refreshButton.interactable = idle;
        createButton.interactable = idle && value.Branches.Length > 0;
        publishButton.interactable = idle && value.CanSubmit;
        updateButton.interactable = idle;
        updateButton.GetComponentInChildren<TMP_Text>().text = value.IsDetached ? "返回工作副本" : "获取最新节点";
        mergeButton.interactable = idle && !string.IsNullOrEmpty(value.SelectedRevision);
        // Three states: with no anchor the button marks merge side A; with the anchor equal to the
        // selection it clears the mark; otherwise it merges A with the selection.
        mergeButton.GetComponentInChildren<TMP_Text>().text =
            string.IsNullOrEmpty(value.MergeAnchor) ? "标记合并 A"
            : value.MergeAnchor == value.SelectedRevision ? "取消合并标记"
            : "合并 A 与所选节点";
        switchButton.interactable = idle && value.CanSwitch;
        switchLabel.text = value.SelectionIsNode ? "载入所选节点" : "载入工作副本";
        messageInput.interactable = idle;
        searchInput.interactable = !value.Busy;
        reloadButton.gameObject.SetActive(value.NeedsReload);
        reloadButton.interactable = !value.Busy;
        connectButton.interactable = !value.Busy && !value.Connected;
        disconnectButton.interactable = value.Connected && !value.Busy;
        connectionCloseButton.interactable = !value.Busy;
        serverInput.interactable = projectInput.interactable = userInput.interactable = tokenInput.interactable = !value.Busy && !value.Connected;
        createConfirmButton.interactable = createCancelButton.interactable = !value.Busy;
        connectionLabel.text = value.Connected
            ? value.Project + "  /  " + value.UserId + "  ·  已连接" : "尚未连接远程项目";
        repositoryLabel.text = value.Connected ? value.Project : "远程项目";
        currentLabel.text = "当前基础   " + (value.CurrentReady ? Short(value.CurrentHead) : "本地地图 · 尚未提交")
            + "    ·    提交时自动判断续接或分叉";
        currentLabel.color = value.CurrentReady ? new Color(0.74f, 0.93f, 0.79f) : Color.white;
        // current is null when the selected revision is not among the loaded commits. The detail
        // text then uses the null-conditional accesses and falls back to a hint instead of the
        // message.
        var current = value.Commits.FirstOrDefault(c => c.id == value.SelectedRevision);
        selectionLabel.text = string.IsNullOrEmpty(value.SelectedRevision) ? "地图历史" : "节点 " + Short(value.SelectedRevision);
        selectionStateLabel.text = !value.Connected ? "未连接"
            : value.SelectedRevision == value.CurrentHead && value.CurrentReady ? "当前基础" : "可继续编辑";
        detailLabel.text = value.Connected
            ? Short(value.SelectedRevision) + "  ·  " + current?.author + "  "
              + (current != null && current.created > 0
                ? DateTimeOffset.FromUnixTimeSeconds((long)current.created).LocalDateTime.ToString("yyyy-MM-dd HH:mm") : "") + "\n"
              + (current?.message
                ?? (string.IsNullOrEmpty(value.SelectedRevision) ? "提交地图后创建首个节点" : "载入此节点后可直接编辑并提交"))
            : "连接项目后浏览节点，双击载入。";
        statusLabel.text = string.IsNullOrEmpty(value.Status)
            ? "从当前基础节点提交：没有后续就续接；已有后续则自动分叉，无需命名或手动建分支。单击选择节点，双击载入。"
            : value.Status;
        historyMoreButton.gameObject.SetActive(value.HasMoreHistory);
        historyMoreButton.interactable = idle;
        historyHintLabel.text = value.Commits.Length == 0 ? "提交地图后显示节点"
            : value.Commits.Length + " 个提交  ·  单击选择 / 双击跳转";
        // The commit graph receives the controller's SelectRevision callback for single clicks and
        // RequestSwitch for double-click loading.
        commitGraph.Present(value, value.SelectRevision, RequestSwitch, showWorklines, value.MergeAnchor);
        mergeDialog.Refresh(value);
        RenderTree();
    }

    /// <summary>
    /// Keeps the first 10 characters: "abcdef0123456789" becomes "abcdef0123", and shorter ids are
    /// unchanged. A null or empty id shows a placeholder.
    /// </summary>
    static string Short(string revision) => string.IsNullOrEmpty(revision) ? "尚无节点" : revision[..Mathf.Min(10, revision.Length)];

    void RenderTree()
    {
        if (controller == null) return;
        // The visible rows come from the branches filtered by the search text and with collapsed
        // subtrees left out.
        List<CollaborationBranchTree.Row> visible = CollaborationBranchTree.Build(controller.Branches, collapsed, searchInput.text);
        treeEmptyLabel.gameObject.SetActive(visible.Count == 0);
        treeEmptyLabel.text = controller.Connected ? "没有匹配的工作线" : "连接后显示工作线";
        for (int index = 0; index < visible.Count; index++)
        {
            // The pool grows one row at a time in index order, so a new clone is needed only when
            // index reaches the pool size.
            if (index == rows.Count) rows.Add(Instantiate(rowTemplate, treeContent, false));
            CollaborationBranchTree.Row row = visible[index];
            CollaborationBranchRow view = rows[index];
            view.gameObject.SetActive(true);
            view.selectButton.interactable = !controller.Busy;
            view.disclosureButton.interactable = !controller.Busy;
            string branch = row.branch.name;
            view.Present(row, collapsed.Contains(branch), branch == controller.SelectedBranch,
                branch == controller.CurrentBranch && controller.CurrentReady && !controller.IsDetached, () =>
                {
                    // A second click on the same branch within 0.35 seconds counts as a double
                    // click. Unscaled time keeps this working when timeScale is 0. The click still
                    // selects the branch before the switch is requested.
                    bool doubleClick = lastClicked == branch && Time.unscaledTime - lastClickTime < 0.35f;
                    lastClicked = branch; lastClickTime = Time.unscaledTime;
                    controller.SelectBranch(branch);
                    if (doubleClick) RequestSwitch();
                }, () =>
                {
                    // Add returns false when the branch is already collapsed; removing it then
                    // turns this into a toggle.
                    if (!collapsed.Add(branch)) collapsed.Remove(branch);
                    RenderTree();
                });
        }
        for (int index = visible.Count; index < rows.Count; index++)
            rows[index].gameObject.SetActive(false);
        // Rows were activated or hidden, so the layout is marked for rebuilding.
        LayoutRebuilder.MarkLayoutForRebuild(treeContent);
    }
}

public static class CollaborationWorkspaceStore
{
    /// <summary>
    /// A detached checkout is keyed by its branch and head; an attached checkout by its branch
    /// alone.
    /// </summary>
    public static string Key(CollaborationPanel.Checkout state)
    {
        return Key(state.branch, state.detached ? state.head : null);
    }

    public static string Key(string branch, string revision)
    {
        // Key("main", "abc") gives "main@abc"; Key("main", null) gives "main".
        return string.IsNullOrEmpty(revision) ? branch : branch + "@" + revision;
    }

    public static string Digest(CollaborationPanel.MapFile[] files)
    {
        // Sorting by path with ordinal comparison makes the digest independent of file order. Each
        // line is path:SHA-256 of the Base64-decoded content, and invalid Base64 throws
        // FormatException.
        string combined = string.Join("\n", files.OrderBy(f => f.path, StringComparer.Ordinal)
            .Select(f => f.path + ":" + Hash(Convert.FromBase64String(f.content))));
        return Hash(System.Text.Encoding.UTF8.GetBytes(combined));
    }

    static string Hash(byte[] value)
    {
        // Returns the 32-byte hash as 64 lowercase hex characters.
        using (var hasher = System.Security.Cryptography.SHA256.Create())
            return BitConverter.ToString(hasher.ComputeHash(value)).Replace("-", "").ToLowerInvariant();
    }

    public static bool ShouldRestore(CollaborationPanel.Workspace workspace, bool forceRemote)
    {
        // True only when remote data is not forced, a baseline and files exist, the work is
        // unsubmitted, and the files' digest differs from the digest recorded at checkout — that
        // is, local edits exist.
        return !forceRemote && workspace?.checkout != null && !workspace.submitted && workspace.files != null
            && Digest(workspace.files) != workspace.checkout.digest;
    }

    public static void Save(string path, CollaborationPanel.Workspace workspace)
    {
        // Throws when the baseline or the files are missing. The parent directory is created when
        // needed.
        if (workspace?.checkout == null || workspace.files == null)
            throw new ArgumentException("A workspace needs its baseline and files.");
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        // The content is written to a uniquely named temporary file, which then replaces or
        // becomes the target, so the target is swapped whole.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".new";
        try
        {
            System.IO.File.WriteAllText(temp, JsonUtility.ToJson(workspace));
            // File.Replace with a null backup path keeps no copy of the previous file.
            if (System.IO.File.Exists(path)) System.IO.File.Replace(temp, path, null);
            else System.IO.File.Move(temp, path);
        }
        finally
        {
            // Removes the temporary file if a write or replace failed partway.
            if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp);
        }
    }

    public static CollaborationPanel.Workspace Load(string path)
    {
        // Returns null when no file exists; malformed JSON is left to JsonUtility.
        return System.IO.File.Exists(path)
            ? JsonUtility.FromJson<CollaborationPanel.Workspace>(System.IO.File.ReadAllText(path)) : null;
    }
}
