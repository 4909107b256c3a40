/*
 * Shows one commit row: Present sets the dot's position and colour, the highlight, the labels and
 * the click handler from a layout row, and may be called again on the same node for another
 * commit. The stored revision and clickTime together detect a double click: a second click within
 * 0.35 seconds of unscaled time selects the revision and then calls activate.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class CollaborationCommitNode : MonoBehaviour
{
    public Button selectButton; public Image background, dot, currentRing;
    public RectTransform dotRect, textRect;
    public TMP_Text titleLabel, metaLabel, stateLabel;
    // The commit id, never the row position; the row shown by a node changes
    // when history or branch visibility changes.
    private string revision;
    float clickTime = -1f;

    public void Present(CollaborationCommitGraphModel.Row row, float textLeft, Color color, bool selected, bool current, string heads, bool interactable, Action<string> select, Action activate, bool mergeAnchor = false)
    {
        // Showing a different commit resets the timer so a click on the previous commit cannot
        // pair with one on this one.
        if (revision != row.commit.id) clickTime = -1f;
        revision = row.commit.id;
        dot.color = color;
        // Matches the dot centre used by the edge mesh: lane 2 sits at x = 20 + 2*28 = 76, 30
        // units below the row top.
        dotRect.anchoredPosition = new Vector2(20 + row.lane * 28, -30);
        currentRing.gameObject.SetActive(current || mergeAnchor);
        currentRing.color = mergeAnchor ? new Color(1f, 0.69f, 0.34f, 1f)
                                        : new Color(0.74f, 0.96f, 0.79f, 1f);
        background.color = selected ? new Color(0.23f, 0.40f, 0.61f, 0.85f)
                         : new Color(0.32f, 0.32f, 0.32f, row.index % 2 == 0 ? 0.22f : 0.03f);
        textRect.offsetMin = new Vector2(textLeft, 0f);
        textRect.offsetMax = new Vector2(-12f, 0f);
        titleLabel.text = string.IsNullOrWhiteSpace(row.commit.message)
            ? "未填写提交说明" : row.commit.message.Replace('\n', ' ').Replace('\r', ' ');
        // created is read as Unix seconds; zero or less leaves the time blank.
        string time = row.commit.created > 0 ? DateTimeOffset.FromUnixTimeSeconds((long)row.commit.created).LocalDateTime.ToString("MM-dd HH:mm") : "";
        metaLabel.text = Short(revision) + "  ·  " + row.commit.author + "  " + time;
        stateLabel.text = (mergeAnchor ? "合并 A  " : "") + (current ? "● 当前  " : "") + heads;
        selectButton.interactable = interactable;
        // Clearing first stops repeated Present calls from stacking handlers on the reused button.
        selectButton.onClick.RemoveAllListeners();
        selectButton.onClick.AddListener(() => {
            // The handler reads the revision field, so it acts on whatever commit the node shows
            // when clicked.
            bool doubleClick = clickTime >= 0f && Time.unscaledTime - clickTime < 0.35f;
            clickTime = Time.unscaledTime;
            select(revision);
            if (doubleClick) activate();
        });
    }
    /// <summary>
    /// Keeps at most the first 10 characters of the id.
    /// </summary>
    static string Short(string id) { return id.Substring(0, Mathf.Min(10, id.Length)); }
}
