using System.Collections.Generic;
using UnityEngine;

public class Wall : MapItem
{
    // SVG points of the wall's polyline.
    public List<Vector2> positionLine = new List<Vector2>();
    // Name of the entry in MetaMap.wallTypes.
    public string material;
}
