using UnityEngine;

public static class CoverUiLayout
{
    /// <summary>
    /// Places a button in the row along the bottom-left corner; slot 0 is nearest the corner.
    /// </summary>
    public static void ApplyLeftBottomButton(RectTransform button, int slot)
    {
        button.anchorMin = button.anchorMax = button.pivot = Vector2.zero;
        button.anchoredPosition = new Vector2(16 + slot * (button.sizeDelta.x + 8), 16);
    }
}
