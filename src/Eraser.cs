/*
 * Lets the user drag a rectangle across the ground and, on release, removes from the default layer
 * each item of the chosen type whose centre lies strictly inside it. startUse records the anchor
 * and shows the controller's shared LineRenderer, OnDragging moves the opposite corner, and EndUse
 * hides the outline and erases. setType must be called beforehand; while itemType is null no
 * item's type matches, so nothing is removed.
 */
using UnityEngine;

public class Eraser : Tool
{
    private ToolController controller;
    private LineRenderer visualizer;
    private Vector3 startPosition;
    private Vector3 currentPosition;
    private bool isDragging;
    private System.Type itemType;

    public Eraser(string name, ToolController toolController) : base(name)
    {
        controller = toolController;
    }

    public override void startUse(Vector3 position, GameObject hitObject)
    {
        Debug.Log($"开始拖选，起点: {position}");

        startPosition = position;
        currentPosition = position;
        isDragging = true;

        visualizer = controller.GetDragVisualizer();
        if (visualizer != null)
        {
            visualizer.enabled = true;
            UpdateVisualizer();
        }
    }

    public override void OnDragging(Vector3 position)
    {
        if (!isDragging) return;

        currentPosition = position;
        UpdateVisualizer();
    }

    public override void EndUse()
    {
        base.EndUse();

        // A release without a preceding startUse neither erases nor records an undo checkpoint.
        if (!isDragging) return;

        isDragging = false;

        if (visualizer != null)
        {
            visualizer.enabled = false;
        }

        Erase();
    }

    private void UpdateVisualizer()
    {
        if (visualizer == null) return;

        // 计算矩形的四个顶点（在XZ平面上）
        // 统一使用较高的Y值（地面）
        float baseY = Mathf.Max(startPosition.y, currentPosition.y) + 10;

        Vector3 point1 = new Vector3(startPosition.x, baseY, startPosition.z);
        Vector3 point2 = new Vector3(currentPosition.x, baseY, startPosition.z);
        Vector3 point3 = new Vector3(currentPosition.x, baseY, currentPosition.z);
        Vector3 point4 = new Vector3(startPosition.x, baseY, currentPosition.z);

        // 设置LineRenderer的四个顶点
        visualizer.SetPosition(0, point1);
        visualizer.SetPosition(1, point2);
        visualizer.SetPosition(2, point3);
        visualizer.SetPosition(3, point4);
        visualizer.SetPosition(4, point1); // 闭合这个矩形
        visualizer.startWidth = 1.5f;
        visualizer.endWidth = 1.5f;
    }

    private void Erase()
    {

        // The checkpoint is taken before any removal, so one undo restores the whole sweep, even
        // when nothing was erased.
        CtrlZer.instance.checkPoint();

        float minX = Mathf.Min(startPosition.x, currentPosition.x);
        float maxX = Mathf.Max(startPosition.x, currentPosition.x);
        float minZ = Mathf.Min(startPosition.z, currentPosition.z);
        float maxZ = Mathf.Max(startPosition.z, currentPosition.z);

        for (int i = 0; i < MetaMap.instance.defaultLayer.mapItems.Count; i++)
        {
            // The type must match exactly, so subclasses of itemType are skipped; matching items
            // that are not MeRect fail the null check below.
            if (MetaMap.instance.defaultLayer.mapItems[i].GetType() != itemType) continue;
            MeRect mapItem = MetaMap.instance.defaultLayer.mapItems[i] as MeRect;


            if (mapItem != null)
            {
                // The converted y component is compared against the Z bounds, and the comparisons
                // are strict. Example: dragging from (0,0) to (20,10) in XZ keeps an item at x=5,
                // y=10, because 10 is not below maxZ.
                if ((MathOfRwrme.SvgPosToU3dPos(mapItem.position).x < maxX && MathOfRwrme.SvgPosToU3dPos(mapItem.position).x > minX)
                    &&
                    (MathOfRwrme.SvgPosToU3dPos(mapItem.position).y < maxZ && MathOfRwrme.SvgPosToU3dPos(mapItem.position).y > minZ)
                    )
                {
                    MetaMap.instance.defaultLayer.mapItems.RemoveAt(i);
                    // Stepping back keeps the item that shifted into slot i from being skipped.
                    i--;
                    // The item is only deactivated, not destroyed.
                    mapItem.gameObject.SetActive(false);
                }

            }
        }
    }

    public void setType(System.Type type)
    {
        itemType = type;
    }
}
