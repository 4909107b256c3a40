using UnityEngine;

public class MeMesh : MapItem
{
    public Vector2 position;
    public float rotation;
    public bool templated;
    // Name of the entry in MetaMap.meshTemplates.
    public string template_ref;
    public bool reCollision;
    public Vector3 collisionSize;
}
