using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Ogre 3D 메시 에셋 — .mesh 파일에서 변환된 Unity Mesh + Material 바인딩.
/// </summary>
[CreateAssetMenu(menuName = "Ogre/Mesh Asset", fileName = "OgreMeshAsset")]
public sealed class OgreMeshAsset : ScriptableObject
{
    /// <summary>
    /// One entry per converted sub-mesh, pairing each Unity mesh with its material name.
    /// </summary>
    public List<SubMesh> SubMeshes = new List<SubMesh>();

    [System.Serializable]
    public sealed class SubMesh
    {
        public string MaterialName;
        public Mesh Mesh;
    }
}
