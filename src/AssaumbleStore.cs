/*
 * Copies each prototype of the current assembly onto the map. Each copy goes under the meta map
 * with the prototype's id plus a new suffix and the chosen layer. It is then shifted by the SVG
 * point, stood on the terrain at its SVG origin, activated and added to the default layer.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An assembly: a named group of map-item prototypes, placed relative to its SVG origin.
/// </summary>
public class AssaumbleStore
{
    /// <summary>
    /// Must be set before PlaceAt runs, since PlaceAt reads its items.
    /// </summary>
    public static AssaumbleStore Current;

    public string name;
    public List<MapItem> items = new List<MapItem>();

    public static void PlaceAt(Vector2 svg, int layer)
    {
        foreach (MapItem prototype in Current.items)
        {
            MapItem item = Object.Instantiate(prototype, MetaMap.instance.transform, true);
            item.id = prototype.id + CollaborationIdentity.NewItemSuffix();
            item.layerIndex = layer;
            Vector2 origin = svg;
            if (item is MeRect rect)
            {
                rect.position += svg;
                origin = rect.position;
            }
            else if (item is MeMesh mesh)
            {
                mesh.position += svg;
                origin = mesh.position;
            }
            else if (item is Wall wall)
            {
                for (int i = 0; i < wall.positionLine.Count; i++) wall.positionLine[i] += svg;
                if (wall.positionLine.Count > 0) origin = wall.positionLine[0];
            }
            // The origin is the shifted position or the wall's first point: a wall prototype
            // running from (0, 1), placed at (100, 200), starts at (100, 201).
            Vector2 world = MathOfRwrme.SvgPosToU3dPos(origin);
            Vector3 ground = new Vector3(world.x, 0f, world.y);
            // The prototype's own height sits on top of the terrain height at that point.
            ground.y = Terrain.activeTerrain.SampleHeight(ground) + prototype.transform.position.y;
            item.transform.position = ground;
            item.gameObject.SetActive(true);
            MetaMap.instance.defaultLayer.mapItems.Add(item);
        }
    }
}
