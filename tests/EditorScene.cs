using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

// The tests share the engine's static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the example's editor scene on fresh folders and drives it as a user does.
static class EditorScene
{
    public static string MapFolder, DataFolder;

    public static void Start()
    {
        string root = Path.Combine(Path.GetTempPath(), "map-editor-tests", Guid.NewGuid().ToString("N"));
        MapFolder = Path.Combine(root, "map");
        DataFolder = Path.Combine(root, "data");
        AssaumbleStore.Current = null;
        Example.Start(MapFolder, DataFolder);
    }

    public static string Run(params string[] lines) => string.Concat(lines.Select(Example.Execute));

    public static T Find<T>() where T : Component =>
        EngineHost.RootObjects.SelectMany(g => g.GetComponentsInChildren<T>(true)).First();

    public static float Height(float x, float z) => Example.Height(x, z);

    // Runs frames until the condition holds, as the awaited server calls finish inside frames.
    public static void Until(Func<bool> done)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < end) { EngineHost.RunFrame(); Thread.Sleep(2); }
        if (!done()) throw new TimeoutException("the scene did not settle");
    }

    public static T Item<T>(string id, int layer, Vector2 svg) where T : MapItem
    {
        var go = new GameObject(id);
        T item = go.AddComponent<T>();
        item.id = id;
        item.layerIndex = layer;
        if (item is MeRect rect) rect.position = svg;
        if (item is MeMesh mesh) mesh.position = svg;
        Vector2 world = MathOfRwrme.SvgPosToU3dPos(svg);
        go.transform.position = new Vector3(world.x, 0, world.y);
        MetaMap.instance.defaultLayer.mapItems.Add(item);
        return item;
    }
}
