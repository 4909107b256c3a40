/*
 * Builds OGRE binary mesh data byte by byte and checks what the parser reads from it. It checks
 * the header version, shared and per-sub-mesh geometry, 16- and 32-bit indices, the sub-mesh
 * operation value and the bounds. It also checks that input which is not a mesh is rejected. Every
 * chunk but the header is a 16-bit id, a 32-bit length and a body. Strings end with a newline.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class OgreMeshTests
{
    static byte[] U16(int v) => BitConverter.GetBytes((ushort)v);
    static byte[] U32(long v) => BitConverter.GetBytes((uint)v);
    static byte[] F32(params float[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();
    static byte[] Text(string s) => System.Text.Encoding.UTF8.GetBytes(s + "\n");
    static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    /// <summary>
    /// The length counts the chunk's own 6 header bytes: 2 for the id and 4 for the length.
    /// </summary>
    static byte[] Chunk(int id, params byte[][] parts) { byte[] body = Cat(parts); return Cat(U16(id), U32(6 + body.Length), body); }
    /// <summary>
    /// The header has no length field, only the id followed by the version line.
    /// </summary>
    static byte[] Header(string version = "[MeshSerializer_v1.100]") => Cat(U16(0x1000), Text(version));

    // Three vertices: position (float3) and uv (float2) interleaved in buffer 0, stride 20.
    static byte[] Geometry() => Chunk(0x5000, U32(3),
        Chunk(0x5100,
            Chunk(0x5110, U16(0), U16(2), U16(1), U16(0), U16(0)),
            Chunk(0x5110, U16(0), U16(1), U16(7), U16(12), U16(0))),
        Chunk(0x5200, U16(0), U16(20), Chunk(0x5210, F32(0, 0, 0, 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1))));

    /// <summary>
    /// A sub-mesh holds its material line, a shared flag byte, an index count, an index-width flag
    /// byte and the indices. A shared sub-mesh then carries a chunk with operation value 5; any
    /// other carries its own three-vertex geometry.
    /// </summary>
    static byte[] SubMesh(string material, bool shared, bool idx32, params int[] indices) => Chunk(0x4000, Text(material),
        new[] { (byte)(shared ? 1 : 0) }, U32(indices.Length), new[] { (byte)(idx32 ? 1 : 0) },
        Cat(indices.Select(i => idx32 ? U32(i) : U16(i)).ToArray()),
        shared ? Chunk(0x4010, U16(5)) : Geometry());

    [Fact]
    public void ReadsSharedGeometrySubMeshesAndBounds()
    {
        // Index 70000 does not fit in 16 bits, so the second sub-mesh is written with 32-bit
        // indices. The last chunk holds min, max and radius as seven floats.
        byte[] data = Cat(Header(), Chunk(0x3000, new byte[] { 0 }, Geometry(), SubMesh("Rock/Moss", true, false, 0, 1, 2),
            SubMesh("Rock/Base", false, true, 2, 1, 70000), Chunk(0x9000, F32(-1, -2, -3, 1, 2, 3, 4))));
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, data);

        var mesh = OgreBinaryMeshParser.ParseFile(path);
        Assert.Equal("[MeshSerializer_v1.100]", mesh.Version);
        Assert.Equal(new Vector3(-1, -2, -3), mesh.BoundsMin.Value);
        Assert.Equal(new Vector3(1, 2, 3), mesh.BoundsMax.Value);
        Assert.Equal(4f, mesh.BoundsRadius);

        var shared = OgreBinaryMeshParser.GeometryToArrays(mesh.Shared);
        Assert.Equal(new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) }, shared.Positions);
        Assert.Equal(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1) }, shared.Uvs);
        // The geometry declares no normal element, so Normals stays null.
        Assert.Null(shared.Normals);

        Assert.Equal(new[] { "Rock/Moss", "Rock/Base" }, mesh.SubMeshes.Select(s => s.Material));
        Assert.Equal(new[] { 0, 1, 2 }, mesh.SubMeshes[0].Indices);
        Assert.Equal(5, mesh.SubMeshes[0].Operation);
        Assert.Equal(new[] { 2, 1, 70000 }, mesh.SubMeshes[1].Indices);
        Assert.False(mesh.SubMeshes[1].UseSharedVertices);
        // The unshared sub-mesh reads its own copy of the three vertices.
        Assert.Equal(3, OgreBinaryMeshParser.GeometryToArrays(mesh.SubMeshes[1].Geometry).Positions.Length);

        // Shared geometry written after a sub-mesh that uses it still belongs to the mesh.
        var late = OgreBinaryMeshParser.Parse(Cat(Header(), Chunk(0x3000, new byte[] { 0 }, SubMesh("Rock/Moss", true, false, 0, 1, 2), Geometry())));
        // A sub-mesh that uses shared vertices keeps no geometry of its own.
        Assert.Null(late.SubMeshes[0].Geometry);
        Assert.Equal(3, OgreBinaryMeshParser.GeometryToArrays(late.Shared).Positions.Length);
    }

    [Fact]
    public void RejectsWhatIsNotAMesh()
    {
        // The first id is not the header id.
        Assert.Throws<InvalidDataException>(() => OgreBinaryMeshParser.Parse(Cat(U16(0x2000), Text("[MeshSerializer_v1.100]"))));
        // The version line lacks the expected serializer name.
        Assert.Throws<InvalidDataException>(() => OgreBinaryMeshParser.Parse(Header("[Serializer_v1.100]")));
        // Empty input raises ArgumentException rather than InvalidDataException.
        Assert.Throws<ArgumentException>(() => OgreBinaryMeshParser.Parse(new byte[0]));
        Assert.Throws<FileNotFoundException>(() => OgreBinaryMeshParser.ParseFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mesh")));
        // A header with no mesh chunk after it holds the version alone.
        Assert.Empty(OgreBinaryMeshParser.Parse(Header()).SubMeshes);
    }

    [Fact]
    public void GeometryWithoutPositionsOrBeyondItsBufferIsInvalid()
    {
        // With no elements declared there is no position to read, even though VertexCount is 2.
        var geometry = new OgreBinaryMeshParser.Geometry { VertexCount = 2 };
        Assert.Throws<InvalidDataException>(() => OgreBinaryMeshParser.GeometryToArrays(geometry));
        geometry.Elements.Add(new OgreBinaryMeshParser.VertexElement { Semantic = 1, Type = 2 });
        geometry.VertexSizes[0] = 12;
        geometry.Buffers[0] = new byte[12];
        // One 12-byte element over a 12-byte buffer holds a single vertex, so reading the second
        // of VertexCount 2 runs past the buffer.
        Assert.Throws<InvalidDataException>(() => OgreBinaryMeshParser.GeometryToArrays(geometry));
    }
}
