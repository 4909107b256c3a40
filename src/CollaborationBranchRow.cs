using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One work line in the sidebar: its name indented by depth, with marks for the selected and the
/// current line, and a disclosure button when lines sit under it.
/// </summary>
public sealed class CollaborationBranchRow : MonoBehaviour
{
    public Button selectButton;
    public Button disclosureButton;
    public TMP_Text label;
    public TMP_Text disclosureLabel;

    public void Present(CollaborationBranchTree.Row row, bool collapsed, bool selected, bool current, Action select, Action toggle)
    {
        label.text = new string(' ', row.depth * 4) + (selected ? "▸ " : "") + row.branch.name + (current ? "  ● 当前" : "");
        selectButton.GetComponent<Image>().color = selected ? new Color(0.23f, 0.40f, 0.61f) : new Color(0.25f, 0.25f, 0.25f);
        disclosureButton.gameObject.SetActive(row.hasChildren);
        disclosureLabel.text = collapsed ? "▸" : "▾";
        // Rows are pooled, so the listeners of the line shown before are dropped.
        selectButton.onClick.RemoveAllListeners();
        selectButton.onClick.AddListener(() => select());
        disclosureButton.onClick.RemoveAllListeners();
        disclosureButton.onClick.AddListener(() => toggle());
    }
}
