using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Undo steps of the map tools. Ctrl+Z restores the last one: the item list, and the heights when
/// the step kept them.
/// </summary>
public class CtrlZer : MonoBehaviour
{
    public static CtrlZer instance;

    private class Step
    {
        public List<MapItem> items;
        public GrayScaleImage heights;
    }

    private readonly Stack<Step> steps = new Stack<Step>();

    private void Awake()
    {
        instance = this;
    }

    public void checkPoint()
    {
        steps.Push(new Step { items = new List<MapItem>(MetaMap.instance.defaultLayer.mapItems) });
    }

    public void checkPointWithHeightmap()
    {
        checkPoint();
        MetaMap.instance.EnsurePreTerrain();
        GrayScaleImage data = MetaMap.instance.m_preTerrain?.data;
        if (data == null) return;
        GrayScaleImage copy = new GrayScaleImage(data.Width, data.Height);
        for (int y = 0; y < data.Height; y++)
            for (int x = 0; x < data.Width; x++)
                copy[y, x] = data[y, x];
        steps.Peek().heights = copy;
    }

    private void Update()
    {
        if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetKeyDown(KeyCode.Z))
            Undo();
    }

    private void Undo()
    {
        if (steps.Count == 0) return;
        Step step = steps.Pop();
        foreach (MapItem item in MetaMap.instance.defaultLayer.mapItems)
            if (!step.items.Contains(item)) item.gameObject.SetActive(false);
        foreach (MapItem item in step.items)
            item.gameObject.SetActive(true);
        MetaMap.instance.defaultLayer.mapItems = step.items;
        if (step.heights != null)
        {
            MetaMap.instance.m_preTerrain.data = step.heights;
            Syncer.instance.ApplyPreHeightToTerrain();
        }
    }
}
