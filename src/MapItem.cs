using UnityEngine;

public class MapItem : MonoBehaviour
{
    public string id;
    public int layerIndex;
}
