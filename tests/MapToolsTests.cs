/*
 * Drives a fresh editor scene with scripted clicks, mouse moves and keys to check the map tools.
 * The brush and smudge change terrain heights, and the eraser drops items of one type from a
 * dragged box. The place buttons add items on a layer chosen by what the click meets, and Ctrl+Z
 * undoes steps newest first. Items reads the default layer's list, so assertions see items in the
 * order they were added.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class MapToolsTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts the scene on new temp
    /// folders.
    /// </summary>
    public MapToolsTests() => EditorScene.Start();

    static MapItem[] Items => MetaMap.instance.defaultLayer.mapItems.ToArray();

    [Fact]
    public void BrushPreviewsWhileDraggingAndWritesOnRelease()
    {
        EditorScene.Run("click brushButton", "mouse down 200 200");
        // The touched rectangle already shows on the terrain; a point outside the brush does not change.
        Assert.Equal(0.5f, EditorScene.Height(200, 200), 3);
        Assert.Equal(0f, EditorScene.Height(240, 200));
        EditorScene.Run("mouse drag 228 200", "mouse up 228 200");
        Assert.Equal(0.5f, EditorScene.Height(228, 200), 3);
        // x 216 lies 16 from the first stamp and 12 from the last, so it is raised but held below
        // the full 0.5 at the centers.
        Assert.InRange(EditorScene.Height(216, 200), 0.01f, 0.5f);

        GameObject marker = ToolController.instance.ToolVisPartInstance;
        // The brush marker follows the last cursor point, lifted to height 50.
        Assert.Equal(new Vector3(228, 50, 200), marker.transform.position);
        Assert.Equal(new Vector3(40, 1, 40), marker.transform.localScale);
    }

    [Fact]
    public void SmudgePullsHeightsAlongTheDrag()
    {
        EditorScene.Run("click brushButton", "mouse down 400 400", "mouse up 400 400");
        // x 436 is 36 right of the single stamp and still flat, so any height there after the
        // smudge comes from the drag toward 424.
        Assert.Equal(0f, EditorScene.Height(436, 400));
        EditorScene.Run("click smudgeButton", "mouse down 400 400", "mouse drag 412 400", "mouse drag 424 400", "mouse up 424 400");
        Assert.True(EditorScene.Height(436, 400) > 0f);
        Assert.True(EditorScene.Height(400, 400) < 0.5f);
    }

    [Fact]
    public void EraserRemovesOnlyItsTypeStrictlyInsideTheBox()
    {
        // svg = (2x, 2048 - 2z): the box from world (100, 100) to (200, 200) is svg x 200..400, y 1648..1848.
        var inside = EditorScene.Item<Building>("inside", 1, new Vector2(300, 1700));
        // This item sits on the same spot as inside but is another type, so the Building eraser
        // must keep it.
        var other = EditorScene.Item<MeRect>("rect", 1, new Vector2(300, 1700));
        // svg x 400 lies exactly on the box's edge, so a strictly-inside test leaves it.
        var edge = EditorScene.Item<Building>("edge", 1, new Vector2(400, 1700));
        var outside = EditorScene.Item<Building>("outside", 1, new Vector2(500, 1700));

        ToolController.instance.setEraserType("Building");
        EditorScene.Run("mouse down 100 100", "mouse drag 200 200");
        LineRenderer box = ToolController.instance.GetDragVisualizer();
        Assert.True(box.enabled);
        // The outline's second corner takes x from the drag point and z from the press point,
        // drawn at height 10.
        Assert.Equal(new Vector3(200, 10, 100), box.GetPosition(1));
        EditorScene.Run("mouse up 200 200");

        Assert.False(box.enabled);
        Assert.Equal(new MapItem[] { other, edge, outside }, Items);
        // Erased items leave the layer list, and their objects are deactivated.
        Assert.False(inside.gameObject.activeSelf);
    }

    [Fact]
    public void AssemblyPlacesOnLayerOneOrAboveTheClickedItem()
    {
        // The first click meets empty ground and goes to layer 1. The second click is two units
        // away, meets the first building and goes to layer 2.
        EditorScene.Run("click placeBuildingButton", "mouse down 300 300", "mouse up 300 300", "mouse down 302 298", "mouse up 302 298");
        Assert.Equal(new[] { 1, 2 }, Items.Select(i => i.layerIndex));
        Assert.All(Items, i => Assert.Matches("^building_u_local-[0-9a-f]{32}_[0-9a-f]{32}$", i.id));
        var second = (Building)Items[1];
        // With svg = (2x, 2048 - 2z), world (302, 298) gives (604, 1452).
        Assert.Equal(new Vector2(604, 1452), second.position);
        Assert.Equal(new Vector3(302, 0, 298), second.transform.position);

        // On raised ground the item stands on the terrain, so the next click there meets it.
        EditorScene.Run("click brushButton", "mouse down 400 400", "mouse up 400 400",
            "click placeBuildingButton", "mouse down 400 400", "mouse up 400 400", "mouse down 400 400", "mouse up 400 400");
        // The stamp raises (400, 400), so the first new building stands at height 50 and the
        // second click there meets it.
        Assert.Equal(new[] { 1, 2, 1, 2 }, Items.Select(i => i.layerIndex));
        Assert.Equal(new Vector3(400, 50, 400), Items[2].transform.position);
    }

    [Fact]
    public void NoAssemblyPlacesNothingAndTakesNoUndoStep()
    {
        var kept = EditorScene.Item<Building>("kept", 1, new Vector2(300, 1700));
        ToolController.instance.setEraserType("Building");
        EditorScene.Run("mouse down 100 100", "mouse drag 200 200", "mouse up 200 200");
        string log = EditorScene.Run("click placeBuildingButton");
        // The store is cleared after the tool is chosen, so the missing selection is only found at
        // the click on the map.
        AssaumbleStore.Current = null;
        log += EditorScene.Run("mouse down 300 300", "mouse up 300 300");
        Assert.Contains("no assembly selected", log);
        // The eraser removed kept, and the failed placement added nothing.
        Assert.Empty(Items);
        // The one undo step left is the eraser's.
        EditorScene.Run("key RightControl Z");
        Assert.Equal(new MapItem[] { kept }, Items);
        Assert.True(kept.gameObject.activeSelf);
    }

    [Fact]
    public void CtrlZRestoresItemsAndHeights()
    {
        EditorScene.Run("click placeWallButton", "mouse down 500 500", "mouse up 500 500");
        MapItem wall = Items.Single();
        EditorScene.Run("click brushButton", "mouse down 600 600", "mouse up 600 600");
        Assert.Equal(0.5f, EditorScene.Height(600, 600), 3);

        // Z without Control is not an undo, so the brush height stays.
        EditorScene.Run("key Z");
        Assert.Equal(0.5f, EditorScene.Height(600, 600), 3);
        // Undo steps back newest first: the brush stroke, then the wall placement.
        EditorScene.Run("key LeftControl Z");
        Assert.Equal(0f, EditorScene.Height(600, 600));
        Assert.Single(Items);
        EditorScene.Run("key LeftControl Z");
        Assert.Empty(Items);
        Assert.False(wall.gameObject.activeSelf);
    }
}
