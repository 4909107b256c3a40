/*
 * Places one copy of the currently selected assembly for each click at the clicked point. It
 * records an undo checkpoint first, then stacks the copy one layer above any map item it was
 * clicked on.
 */
using UnityEngine;

/// <summary>
/// 资产类自由物体的放置工具：点击地形，把 <see cref="AssaumbleStore.Current"/> 的模型放下去，
/// 点一次放一个，可连点连放。
/// </summary>
public class AssaumblePlaceTool : Tool
{
    public AssaumblePlaceTool(string name) : base(name) { }

    public override void startUse(Vector3 position, GameObject hitObject)
    {
        if (AssaumbleStore.Current == null)
        {
            Debug.LogWarning("AssaumblePlaceTool: no assembly selected");
            return;
        }

        CtrlZer.instance.checkPoint();

        // 点到了已有 layer 上就放到它再之上一层，否则放在第 1 层。
        int layer = 1;
        if (hitObject != null)
        {
            MapItem mapItem = hitObject.GetComponent<MapItem>();
            if (mapItem != null) layer = mapItem.layerIndex + 1;
        }

        // The hit position is converted from Unity world space to SVG map coordinates before
        // placing.
        AssaumbleStore.PlaceAt(MathOfRwrme.U3dPosToSvgPos(position), layer);
    }

    public void Activate() => ToolController.instance.setToolWithIndex(23);
}
