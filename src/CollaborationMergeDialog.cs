/*
 * Drives a visual three-way merge (common ancestor, side A, side B) in a Unity dialog.
 * Serializable records carry the merge plan, the three versions of one conflict and the chosen
 * resolutions. A session object keeps one resolution per conflict key and the current selection.
 * The dialog reads the session from a CollaborationPanel and forwards every button click to panel
 * methods. Bind must run before any click, and Refresh redraws the whole dialog from the panel
 * state each time it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One version of a conflicted item. Describe builds its text from exists, fields, editable, text,
/// bytes and digest; Present decodes image as base64 and uses digest as the cache key for the
/// decoded texture.
/// </summary>
[Serializable]
public sealed class CollaborationMergeValue
{
    public bool exists;
    public bool editable;
    public int bytes;
    public string text;
    public string image;
    public string parent;
    public string digest;
    public CollaborationMergeField[] fields;
}

[Serializable]
public sealed class CollaborationMergeField
{
    public string name;
    public string value;
}

/// <summary>
/// When element is empty the row and title fall back to path; kind "structure" or "element" picks
/// the mode hint, and choice is shown through ChoiceName once resolved is true.
/// </summary>
[Serializable]
public sealed class CollaborationMergeConflict
{
    public string key;
    public string path;
    public string element;
    public string kind;
    public string choice;
    public bool resolved;
}

/// <summary>
/// The commit button needs unresolved to be 0; a null conflicts array is treated as empty
/// everywhere it is read.
/// </summary>
[Serializable]
public sealed class CollaborationMergePlan
{
    public string left;
    public string right;
    public string ancestor;
    public string previewId;
    public int unresolved;
    public int automaticFiles;
    public int fileCount;
    public CollaborationMergeConflict[] conflicts;
}

/// <summary>
/// Shown only while key equals the session's selectedKey; otherwise the dialog treats the versions
/// as still loading. canDelete and canEdit gate the delete and custom buttons.
/// </summary>
[Serializable]
public sealed class CollaborationMergeDetail
{
    public string key;
    public CollaborationMergeValue ancestor;
    public CollaborationMergeValue left;
    public CollaborationMergeValue right;
    public bool canEdit;
    public bool canDelete;
}

[Serializable]
public sealed class CollaborationMergeResolution
{
    public string key;
    public string choice;
    public string content;
    public string parent;
}

/// <summary>
/// Holds the state of one merge attempt between two node ids; the dialog tells sessions apart by
/// reference, not by content.
/// </summary>
public sealed class CollaborationMergeSession
{
    public readonly string left;
    public readonly string right;
    /// <summary>
    /// A fresh GUID in 32-hex-digit "N" format, made once in the constructor, so it stays the same
    /// for the whole life of the session.
    /// </summary>
    public readonly string requestId;
    public CollaborationMergePlan plan;
    public CollaborationMergeDetail detail;
    public string selectedKey;
    public string commitMessage;
    public string completedHead;
    public string completedBranch;
    /// <summary>
    /// Set by Accept and cleared by every Choose or Reset, so a changed resolution blocks commit
    /// until a new plan is accepted.
    /// </summary>
    public bool validated;
    /// <summary>
    /// Once true, Choose and Reset do nothing and the dialog disables editing controls.
    /// </summary>
    public bool attempted;
    /// <summary>
    /// One resolution per conflict key with ordinal comparison; choosing again for the same key
    /// replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<string, CollaborationMergeResolution> choices =
        new Dictionary<string, CollaborationMergeResolution>(StringComparer.Ordinal);

    public CollaborationMergeSession(string left, string right)
    {
        this.left = left;
        this.right = right;
        requestId = Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Sorted by key with ordinal order, so the array is the same whatever order the choices were
    /// made in.
    /// </summary>
    public CollaborationMergeResolution[] Resolutions =>
        choices.Values.OrderBy(c => c.key, StringComparer.Ordinal).ToArray();

    public void Choose(string choice, string text = null, string parent = null)
    {
        // Ignored while nothing is selected or after a commit attempt.
        if (attempted || string.IsNullOrEmpty(selectedKey)) return;
        // For "custom" the text is stored as base64 of its UTF-8 bytes, e.g. "ab" gives "YWI="; a
        // null text encodes to an empty string, and every other choice stores empty content.
        choices[selectedKey] = new CollaborationMergeResolution
        {
            key = selectedKey,
            choice = choice,
            parent = parent,
            content = choice == "custom"
                ? Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text ?? ""))
                : ""
        };
        validated = false;
    }

    public void Reset()
    {
        if (!attempted && selectedKey != null)
        {
            choices.Remove(selectedKey);
            validated = false;
        }
    }

    /// <summary>
    /// Stores the new plan, drops choices whose key is no longer among its conflicts, and moves the
    /// selection if the selected key vanished.
    /// </summary>
    public void Accept(CollaborationMergePlan value)
    {
        plan = value;
        validated = true;
        var conflicts = value.conflicts ?? new CollaborationMergeConflict[0];
        foreach (string key in choices.Keys.Where(key => !conflicts.Any(c => c.key == key)).ToArray())
            choices.Remove(key);
        // If the selected key is missing, selection moves to the first unresolved conflict, else
        // the first conflict, else null. E.g. conflicts [a resolved, b open] with "x" selected
        // selects b. detail is cleared because it belonged to the old key.
        if (!conflicts.Any(c => c.key == selectedKey))
        {
            selectedKey = conflicts.FirstOrDefault(c => !c.resolved)?.key
                ?? conflicts.FirstOrDefault()?.key;
            detail = null;
        }
    }
}

/// <summary>
/// Renders the current merge session and forwards user choices to the panel; it keeps only view
/// state (row pool, textures, custom-edit mode) between refreshes.
/// </summary>
public sealed class CollaborationMergeDialog : MonoBehaviour
{
    public RectTransform card;
    public RectTransform conflictContent;
    public Button rowTemplate;
    public Button closeButton;
    public Button leftButton;
    public Button rightButton;
    public Button baseButton;
    public Button deleteButton;
    public Button customButton;
    public Button applyButton;
    public Button resetButton;
    public Button commitButton;
    public TMP_Text leftNodeLabel;
    public TMP_Text rightNodeLabel;
    public TMP_Text resultNodeLabel;
    public TMP_Text summaryLabel;
    public TMP_Text conflictTitle;
    public TMP_Text statusLabel;
    public TMP_Text modeLabel;
    public TMP_Text parentLabel;
    public TMP_InputField ancestorText;
    public TMP_InputField leftText;
    public TMP_InputField rightText;
    public TMP_InputField customText;
    public TMP_InputField parentInput;
    public TMP_InputField messageInput;
    public RawImage ancestorImage;
    public RawImage leftImage;
    public RawImage rightImage;
    public GameObject customArea;

    /// <summary>
    /// Pool of row buttons cloned from rowTemplate; rows are reused across refreshes and surplus
    /// ones are hidden, never destroyed.
    /// </summary>
    private readonly List<Button> rows = new List<Button>();
    /// <summary>
    /// Slot 0 holds the ancestor texture, 1 holds A and 2 holds B; imageKeys keeps the digest each
    /// slot was decoded from.
    /// </summary>
    private readonly Texture2D[] textures = new Texture2D[3];
    private readonly string[] imageKeys = new string[3];
    private CollaborationPanel controller;
    /// <summary>
    /// Remembered so Refresh can tell when the session or the selected conflict changed and reset
    /// editor state only then.
    /// </summary>
    private CollaborationMergeSession displayedSession;
    private string displayedKey;
    private bool customMode;
    /// <summary>
    /// True once the custom editor has been filled from a version for the current key, so later
    /// refreshes do not overwrite user edits.
    /// </summary>
    private bool customSeeded;

    public void Bind(CollaborationPanel value)
    {
        controller = value;
        rowTemplate.gameObject.SetActive(false);
        closeButton.onClick.AddListener(value.CancelVisualMerge);
        leftButton.onClick.AddListener(() => Choose("left"));
        rightButton.onClick.AddListener(() => Choose("right"));
        baseButton.onClick.AddListener(() => Choose("base"));
        deleteButton.onClick.AddListener(() => Choose("delete"));
        resetButton.onClick.AddListener(value.ResetMergeConflict);
        // Toggles custom mode locally and redraws at once without going through the panel's
        // resolve path.
        customButton.onClick.AddListener(() => { customMode = !customMode; Refresh(value); });
        applyButton.onClick.AddListener(() => value.ResolveMergeConflict("custom", customText.text, parentInput.text));
        commitButton.onClick.AddListener(() => value.CommitVisualMerge(messageInput.text));
    }

    /// <summary>
    /// Any fixed choice leaves custom mode and sends no text or parent.
    /// </summary>
    private void Choose(string choice)
    {
        customMode = false;
        controller.ResolveMergeConflict(choice, null, null);
    }

    public void Refresh(CollaborationPanel value)
    {
        controller = value;
        CollaborationMergeSession session = value.MergeSession;
        gameObject.SetActive(session != null);
        // Without a session the dialog hides, frees textures and forgets what it showed, so the
        // next session starts clean.
        if (session == null) { ReleaseTextures(); displayedSession = null; displayedKey = null; return; }
        // Card is 94% of the parent's width and 96% of its height, capped at 1160×820; a 1000×900
        // parent gives 940×820 because 864 exceeds the cap.
        if (card.parent is RectTransform panel)
            card.sizeDelta = new Vector2(Mathf.Min(1160, panel.rect.width * 0.94f), Mathf.Min(820, panel.rect.height * 0.96f));
        // A new session instance clears the selected-key memory and custom mode and writes a
        // default commit message from both short ids.
        if (!ReferenceEquals(displayedSession, session))
        {
            displayedSession = session;
            displayedKey = null;
            customMode = false;
            messageInput.SetTextWithoutNotify("合并节点 " + Short(session.left) + " + " + Short(session.right));
        }
        leftNodeLabel.text = "A  " + Short(session.left);
        rightNodeLabel.text = "B  " + Short(session.right);
        resultNodeLabel.text = "新合并节点\n保留 A、B 两个父节点";
        if (!string.IsNullOrEmpty(session.completedHead)) resultNodeLabel.text = "已创建 " + Short(session.completedHead) + "\n保留 A、B 两个父节点";
        var plan = session.plan;
        var conflicts = plan?.conflicts ?? new CollaborationMergeConflict[0];
        summaryLabel.text = plan == null ? "正在计算合并计划…" :
            "共同基础 " + Short(plan.ancestor) + "    ·    自动处理 " + plan.automaticFiles + " 个文件    ·    冲突 " +
            conflicts.Length + " 项 / 待解决 " + plan.unresolved + " 项";
        // Editing controls are live only while the panel is idle and no commit has been attempted.
        bool active = !value.Busy && !session.attempted;
        for (int i = 0; i < conflicts.Length; i++)
        {
            // Rows grow lazily: index i equals the pool size exactly when one more row is needed.
            if (i == rows.Count) rows.Add(Instantiate(rowTemplate, conflictContent, false));
            var row = rows[i];
            var conflict = conflicts[i];
            row.gameObject.SetActive(true);
            row.GetComponentInChildren<TMP_Text>().text = (conflict.resolved ? "已解决 · " : "! ") +
                (string.IsNullOrEmpty(conflict.element) ? conflict.path : conflict.element) + "\n" +
                (conflict.resolved ? ChoiceName(conflict.choice) : "待解决");
            row.GetComponent<Image>().color = conflict.key == session.selectedKey
                ? new Color(0.25f, 0.45f, 0.70f)
                : new Color(0.31f, 0.31f, 0.31f);
            row.interactable = active;
            // Rows are reused, so old listeners are removed before binding the key captured for
            // this iteration.
            row.onClick.RemoveAllListeners();
            string key = conflict.key;
            row.onClick.AddListener(() => value.SelectMergeConflict(key));
        }
        for (int i = conflicts.Length; i < rows.Count; i++) rows[i].gameObject.SetActive(false);
        var item = conflicts.FirstOrDefault(c => c.key == session.selectedKey);
        // A detail for a different key is stale and treated as not yet loaded.
        var detail = session.detail != null && session.detail.key == session.selectedKey ? session.detail : null;
        conflictTitle.text = item == null ? "无冲突 · 可直接创建合并节点" : item.path + (string.IsNullOrEmpty(item.element) ? "" : "  # " + item.element);
        modeLabel.text = item?.kind == "structure"
            ? "结构冲突：此项将选择完整 SVG 文件，请核对其他元素。"
            : item?.kind == "element"
                ? "仅处理此 ID；其他元素的独立修改会保留。"
                : "文件冲突：可选择任一版本，文本文件也可手动修改。";
        // Switching conflict resets custom mode, seeding, cached textures and the edit fields.
        if (displayedKey != session.selectedKey)
        {
            displayedKey = session.selectedKey;
            customMode = false;
            customSeeded = false;
            ReleaseTextures();
            customText.SetTextWithoutNotify("");
            parentInput.SetTextWithoutNotify("");
        }
        if (detail != null)
        {
            // The ancestor is compared with itself, so its fields never get change markers.
            Present(detail.ancestor, detail.ancestor, ancestorText, ancestorImage, 0);
            Present(detail.left, detail.ancestor, leftText, leftImage, 1);
            Present(detail.right, detail.ancestor, rightText, rightImage, 2);
            // Seeds the editor once per key from the first editable version in the order A, B,
            // ancestor.
            if (!customSeeded)
            {
                var editable = new[] { detail.left, detail.right, detail.ancestor }
                    .FirstOrDefault(v => v != null && v.editable);
                if (editable != null) { customText.SetTextWithoutNotify(editable.text ?? ""); parentInput.SetTextWithoutNotify(editable.parent ?? ""); }
                customSeeded = true;
            }
        }
        else
        {
            // Without detail, a placeholder goes in the ancestor box and all three text boxes are
            // shown in place of images.
            ancestorText.SetTextWithoutNotify(item == null ? "没有需要人工处理的冲突。" : "正在读取版本…");
            leftText.SetTextWithoutNotify("");
            rightText.SetTextWithoutNotify("");
            foreach (var image in new[] { ancestorImage, leftImage, rightImage }) image.gameObject.SetActive(false);
            foreach (var input in new[] { ancestorText, leftText, rightText }) input.gameObject.SetActive(true);
        }
        rightButton.interactable = baseButton.interactable = active && detail != null;
        leftButton.interactable = active && detail != null;
        // Delete and custom need the detail's permission flags as well as a loaded detail.
        deleteButton.interactable = active && detail != null && detail.canDelete;
        customButton.interactable = active && detail != null && detail.canEdit;
        // Reset is offered only for a conflict that already has a resolution.
        resetButton.interactable = active && item != null && item.resolved;
        customArea.SetActive(customMode && detail != null);
        parentInput.gameObject.SetActive(item?.kind == "element");
        parentLabel.gameObject.SetActive(item?.kind == "element");
        parentInput.interactable = applyButton.interactable = customText.interactable = active;
        applyButton.gameObject.SetActive(customMode);
        closeButton.interactable = !value.Busy;
        messageInput.interactable = active;
        // Commit stays available after an attempt so it can be retried, but needs an accepted plan
        // with no unresolved conflicts.
        commitButton.interactable = !value.Busy && session.validated && plan != null && plan.unresolved == 0;
        commitButton.GetComponentInChildren<TMP_Text>().text = !string.IsNullOrEmpty(session.completedHead)
            ? "载入已创建节点"
            : session.attempted ? "重试创建（不会重复）" : "创建并载入合并节点";
        statusLabel.text = value.Busy
            ? value.Status
            : (session.attempted ? value.Status + "\n可重试相同合并；请求不会重复创建节点。" : value.Status);
        // Rows were shown or hidden above, so the list layout is marked for rebuild.
        LayoutRebuilder.MarkLayoutForRebuild(conflictContent);
    }

    /// <summary>
    /// Fills one column; a null version is shown as an empty, non-existent one.
    /// </summary>
    private void Present(CollaborationMergeValue value, CollaborationMergeValue ancestor,
        TMP_InputField input, RawImage image, int index)
    {
        value = value ?? new CollaborationMergeValue();
        input.SetTextWithoutNotify(Describe(value, ancestor));
        bool hasImage = !string.IsNullOrEmpty(value.image);
        // Decodes only when the digest differs from the slot's cached one, so refreshes of the
        // same version reuse the texture.
        if (hasImage && imageKeys[index] != value.digest)
        {
            ReleaseTexture(index);
            // The 2×2 size is a placeholder that LoadImage replaces with the image size; passing
            // true marks the texture non-readable after upload.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                // On a failed decode, or invalid base64 caught below, the new texture is destroyed
                // and the slot stays empty after the release above.
                if (texture.LoadImage(Convert.FromBase64String(value.image), true))
                {
                    textures[index] = texture;
                    imageKeys[index] = value.digest;
                    image.texture = texture;
                    // Keeps the image's proportions through the AspectRatioFitter this component
                    // expects on the image.
                    image.GetComponent<AspectRatioFitter>().aspectRatio = (float)texture.width / texture.height;
                }
                else DestroyTexture(texture);
            }
            catch { DestroyTexture(texture); }
        }
        // Exactly one of image and text box is active: the image only when a texture is loaded for
        // this slot.
        image.gameObject.SetActive(hasImage && textures[index] != null);
        input.gameObject.SetActive(!image.gameObject.activeSelf);
    }

    /// <summary>
    /// Returns a deletion notice for a missing version; otherwise lists fields, then text or a
    /// binary summary of byte count and digest.
    /// </summary>
    private static string Describe(CollaborationMergeValue value, CollaborationMergeValue ancestor)
    {
        if (!value.exists) return "此版本中不存在（已删除）";
        var text = new System.Text.StringBuilder();
        if (value.fields != null && value.fields.Length > 0)
        {
            foreach (var field in value.fields)
            {
                // A field gets "●" only when the ancestor has the same name with a different
                // value, e.g. ancestor layer=1 and this layer=2 yields "● 图层 = 2"; fields absent
                // from the ancestor get no mark.
                var old = ancestor?.fields?.FirstOrDefault(f => f.name == field.name);
                text.Append(old != null && old.value != field.value ? "● " : "  ")
                    .Append(field.name == "layer" ? "图层" : field.name == "type" ? "类型" : field.name)
                    .Append(" = ").AppendLine(field.value);
            }
            text.AppendLine("\n元素内容：");
        }
        if (value.editable) text.Append(value.text);
        else text.Append("二进制文件\n").Append(value.bytes).Append(" 字节\n内容 ").Append(value.digest);
        return text.ToString();
    }

    /// <summary>
    /// Any unlisted choice, including "custom" or null, shows as a manual edit.
    /// </summary>
    private static string ChoiceName(string choice) =>
        choice == "left" ? "采用 A" : choice == "right" ? "采用 B" :
        choice == "base" ? "采用共同基础" : choice == "delete" ? "删除" : "手动修改";

    /// <summary>
    /// The first 10 characters of an id; null or empty shows the initial-empty-node label.
    /// </summary>
    private static string Short(string id) =>
        string.IsNullOrEmpty(id) ? "初始空节点" : id.Substring(0, Mathf.Min(10, id.Length));

    private void ReleaseTexture(int i) { if (textures[i] != null) DestroyTexture(textures[i]); textures[i] = null; imageKeys[i] = null; }
    private void ReleaseTextures() { for (int i = 0; i < textures.Length; i++) ReleaseTexture(i); }
    /// <summary>
    /// Destroy only works in play mode, so DestroyImmediate is used outside it.
    /// </summary>
    private static void DestroyTexture(Texture2D texture) { if (Application.isPlaying) Destroy(texture); else DestroyImmediate(texture); }
    private void OnDestroy() => ReleaseTextures();
}
