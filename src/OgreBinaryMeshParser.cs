/*
 * Reads a binary .mesh byte array into an OgreMeshData: a header chunk with a version line, then
 * at most one mesh chunk whose sub-chunks give shared geometry, sub-meshes and bounds. All reads
 * share one MeshReader cursor, which is passed from the local mesh-chunk function to the static
 * helpers. Each chunk header yields an id, a length and an absolute end offset, and after a chunk
 * is handled the cursor is moved forward to that end, so unknown or partly read chunks are
 * skipped. IsValidChunkSpan checks every nested header before use, and a bad span ends the
 * enclosing loop. GeometryToArrays is a separate later step that turns a parsed Geometry's raw
 * vertex buffers into Unity position, normal and UV arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// OGRE .mesh (binary) parser.
/// 
/// File layout: M_HEADER → M_MESH → [M_GEOMETRY] + M_SUBMESH(es).
/// Endian: little-endian throughout.
/// </summary>
public static class OgreBinaryMeshParser
{
    // 16-bit chunk IDs (avoids sign issues with signed int comparison).
    const ushort M_HEADER             = 0x1000;
    const ushort M_MESH               = 0x3000;
    const ushort M_SUBMESH            = 0x4000;
    const ushort M_SUBMESH_OPERATION  = 0x4010;
    const ushort M_SUBMESH_BONE_ASSIGNMENT = 0x4100;
    const ushort M_SUBMESH_TEXTURE_ALIAS   = 0x4200;
    const ushort M_GEOMETRY           = 0x5000;
    const ushort M_GEOMETRY_VERTEX_DECLARATION = 0x5100;
    const ushort M_GEOMETRY_VERTEX_ELEMENT     = 0x5110;
    const ushort M_GEOMETRY_VERTEX_BUFFER       = 0x5200;
    const ushort M_GEOMETRY_VERTEX_BUFFER_DATA  = 0x5210;
    const ushort M_MESH_BOUNDS        = 0x9000;

    /// <summary>
    /// Vertex element type codes; only these four float types are decoded by ExtractAttr, and any
    /// other type makes it return null.
    /// </summary>
    const ushort VET_FLOAT1 = 0;
    const ushort VET_FLOAT2 = 1;
    const ushort VET_FLOAT3 = 2;
    const ushort VET_FLOAT4 = 3;

    /// <summary>
    /// Semantic codes looked up by GeometryToArrays; only the first element carrying a given
    /// semantic is used.
    /// </summary>
    const ushort VES_POSITION = 1;
    const ushort VES_NORMAL   = 4;
    const ushort VES_TEXTURE_COORDINATES = 7;

    // ─── public API ─────────────────────────────────────────────────

    /// <summary>Parse a .mesh file from disk.</summary>
    public static OgreMeshData ParseFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("path is null/empty");
        if (!File.Exists(path))
            throw new FileNotFoundException("mesh not found", path);
        // The whole file is loaded into memory and handed to Parse, so the same checks apply to
        // file and in-memory input.
        byte[] bytes = File.ReadAllBytes(path);
        return Parse(bytes);
    }

    /// <summary>Parse mesh from an in-memory byte array.</summary>
    public static OgreMeshData Parse(byte[] data)
    {
        if (data == null || data.Length == 0)
            throw new ArgumentException("mesh data is empty");

        var r = new MeshReader(data);
        var mesh = new OgreMeshData();

        // M_HEADER: chunk_id (16-bit) + version string (newline)
        ushort headerId = r.ReadU16();
        if (headerId != M_HEADER)
            throw new InvalidDataException($"expected M_HEADER 0x1000, got 0x{headerId:X4}");
        // ReadStringNl consumes the newline, and Trim also drops whitespace such as a trailing
        // carriage return before the ordinal prefix check; any other header text throws.
        mesh.Version = r.ReadStringNl().Trim();
        if (!mesh.Version.StartsWith("[MeshSerializer_v", StringComparison.Ordinal))
            throw new InvalidDataException("unexpected version: " + mesh.Version);

        // A single M_MESH chunk may follow the header.
        if (!r.Eof)
        {
            // Peeking does not move the cursor; if the next id is not M_MESH, the result holds
            // only Version and the remaining bytes are ignored.
            ushort? next = r.PeekChunkId();
            if (next == M_MESH)
                ParseMeshChunk();
        }
        return mesh;

        void ParseMeshChunk()
        {
            int chunkEnd;
            ushort id; uint len;
            // The end is counted from the header start, so the length includes the 6 header bytes:
            // a header at offset 20 with length 100 gives chunkEnd 120.
            r.ReadChunkHeader(out id, out len, out chunkEnd);
            // The clamp keeps the loop and the final skip inside the buffer when the declared
            // length runs past the data.
            if (chunkEnd > r.Length) chunkEnd = r.Length;   // sanity clamp
            // The skeletal flag is read only to move past it; its value is not kept.
            bool skeletal = r.ReadBool();
            while (r.Tell < chunkEnd)
            {
                int mark = r.Tell;
                ushort cid; uint clen; int cend;
                r.ReadChunkHeader(out cid, out clen, out cend);
                // A bad nested header stops the scan, and the skip after the loop then jumps to
                // the mesh chunk's end.
                if (!IsValidChunkSpan(r, mark, clen, cend)) break;
                if (cid == M_GEOMETRY)
                {
                    // A later geometry chunk replaces an earlier one in Shared.
                    mesh.Shared = ParseGeometry(r, cend);
                    SkipToChunkEnd(r, cend);
                }
                else if (cid == M_SUBMESH)
                {
                    // No skip follows, so the loop resumes exactly where ParseSubMesh stopped,
                    // which may be before or after cend.
                    mesh.SubMeshes.Add(ParseSubMesh(r, cend));
                }
                else if (cid == M_MESH_BOUNDS)
                {
                    // Bounds are seven floats (min, max, radius), 28 bytes in all; the skip then
                    // passes any extra bytes in the chunk.
                    mesh.BoundsMin = new Vector3(r.ReadF32(), r.ReadF32(), r.ReadF32());
                    mesh.BoundsMax = new Vector3(r.ReadF32(), r.ReadF32(), r.ReadF32());
                    mesh.BoundsRadius = r.ReadF32();
                    SkipToChunkEnd(r, cend);
                }
                else SkipToChunkEnd(r, cend);
            }
            // Seeks only forward, so a sub-mesh that read past chunkEnd is not rewound.
            SkipToChunkEnd(r, chunkEnd);
        }
    }

    /// <summary>
    /// True when a chunk header points at a plausible, in-bounds chunk:
    /// the length covers at least the 6-byte header (id(2)+length(4)),
    /// the end lies past the header and inside the buffer.
    /// </summary>
    static bool IsValidChunkSpan(MeshReader r, int chunkStart, uint length, int chunkEnd)
    {
        if (length < 6u) return false;                 // length < header size
        // Catches lengths that wrap when cast to int: a length of 0xFFFFFFF0 casts to -16, giving
        // an end before the header start.
        if (chunkEnd < chunkStart + 6) return false;   // wraparound / negative
        if (chunkEnd > r.Length) return false;          // data exceeds buffer
        return true;
    }

    /// <summary>Seek to chunk end if it lies ahead within the buffer.</summary>
    static void SkipToChunkEnd(MeshReader r, int chunkEnd)
    {
        // The cursor never moves backward, so every loop that reads a 6-byte header and then calls
        // this advances by at least 6 bytes.
        if (chunkEnd > r.Tell) r.Seek(chunkEnd);
    }

    // ─── geometry ───────────────────────────────────────────────────

    /// <summary>Convert geometry to flat float arrays (positions as x,y,z per vertex).</summary>
    public static GeometryArrays GeometryToArrays(Geometry geo)
    {
        if (geo == null) throw new ArgumentNullException(nameof(geo));

        // Find element with semantic type VES_POSITION
        var posElem = ExtractAttr(geo, VES_POSITION, 3);
        // Positions are required, while missing normals or UVs leave those arrays null.
        if (posElem == null) throw new InvalidDataException("geometry has no positions");

        var normElem = ExtractAttr(geo, VES_NORMAL, 3);
        // UVs ask for 2 components, so a FLOAT3 texture element keeps only its first two floats.
        var uvElem   = ExtractAttr(geo, VES_TEXTURE_COORDINATES, 2);

        return new GeometryArrays
        {
            VertexCount = geo.VertexCount,
            Positions   = ToVector3(posElem),
            Normals     = normElem != null ? ToVector3(normElem) : null,
            Uvs         = uvElem   != null ? ToVector2(uvElem) : null,
        };
    }

    static Geometry ParseGeometry(MeshReader r, int end)
    {
        var geo = new Geometry();
        // Counts of 2^31 or more become negative in the int cast and are rejected here.
        geo.VertexCount = (int)r.ReadU32();
        if (geo.VertexCount < 0) throw new InvalidDataException("negative vertex count");

        while (r.Tell < end)
        {
            int mark = r.Tell;
            ushort cid; uint clen; int cend;
            r.ReadChunkHeader(out cid, out clen, out cend);
            if (!IsValidChunkSpan(r, mark, clen, cend)) break;

            if (cid == M_GEOMETRY_VERTEX_DECLARATION)
            {
                // Nested elements end where the parent chunk ends — bound to cend,
                // NOT the outer `end`, so a walk can never exceed this chunk.
                while (r.Tell < cend)
                {
                    int em = r.Tell;
                    ushort eid; uint elen; int eend;
                    r.ReadChunkHeader(out eid, out elen, out eend);
                    if (!IsValidChunkSpan(r, em, elen, eend)) break;
                    if (eid == M_GEOMETRY_VERTEX_ELEMENT)
                    {
                        // Five 16-bit fields read in file order, 10 bytes; Source later keys
                        // Buffers and VertexSizes.
                        var elem = new VertexElement
                        {
                            Source   = r.ReadU16(),
                            Type     = r.ReadU16(),
                            Semantic = r.ReadU16(),
                            Offset   = r.ReadU16(),
                            Index    = r.ReadU16(),
                        };
                        geo.Elements.Add(elem);
                    }
                    // Moves past any extra bytes in each element chunk.
                    SkipToChunkEnd(r, eend);
                }
            }
            else if (cid == M_GEOMETRY_VERTEX_BUFFER)
            {
                ushort bufIdx = r.ReadU16();
                int vtxSize = r.ReadU16();
                // A repeated buffer index overwrites the earlier size.
                geo.VertexSizes[bufIdx] = vtxSize;

                // The data sub-chunk is optional; without it the buffer index has a size but no
                // bytes.
                if (r.Tell < cend)
                {
                    int dataMark = r.Tell;
                    ushort dcId; uint dcLen; int dcEnd;
                    r.ReadChunkHeader(out dcId, out dcLen, out dcEnd);
                    if (IsValidChunkSpan(r, dataMark, dcLen, dcEnd) && dcId == M_GEOMETRY_VERTEX_BUFFER_DATA)
                    {
                        // The product is taken in long to avoid int overflow: 100,000 vertices
                        // with a stride of 65,535 give 6,553,500,000 bytes, which exceeds
                        // int.MaxValue and throws.
                        long byteCount = (long)geo.VertexCount * vtxSize;
                        if (byteCount < 0 || byteCount > int.MaxValue)
                            throw new InvalidDataException("vertex buffer size overflow");
                        int bytesNeeded = (int)byteCount;
                        // Exactly VertexCount times stride bytes are copied, and any surplus in
                        // the data chunk is skipped below.
                        if (r.Tell + bytesNeeded > dcEnd)
                            throw new InvalidDataException("vertex buffer data exceeds chunk");
                        geo.Buffers[bufIdx] = r.Read(bytesNeeded);
                    }
                    // When the data header is not a valid span, the skip falls back to the end of
                    // the enclosing buffer chunk.
                    SkipToChunkEnd(r, IsValidChunkSpan(r, dataMark, dcLen, dcEnd) ? dcEnd : cend);
                }
            }
            SkipToChunkEnd(r, cend);
        }
        return geo;
    }

    static SubMesh ParseSubMesh(MeshReader r, int end)
    {
        var sm = new SubMesh();
        // The material name runs to the next newline and, unlike Version, is not trimmed.
        sm.Material = r.ReadStringNl();
        sm.UseSharedVertices = r.ReadBool();
        uint indexCount = r.ReadU32();
        if (indexCount > 50_000_000u) throw new InvalidDataException($"suspicious index count: {indexCount}");
        bool idx32 = r.ReadBool();
        // Checks the index bytes against what remains before allocating: 1,000 sixteen-bit indices
        // need 2,000 bytes.
        if ((long)indexCount * (idx32 ? 4 : 2) > r.Length - r.Tell)
            throw new InvalidDataException($"index data exceeds buffer: {indexCount}");
        sm.Indices = new int[indexCount];
        if (idx32)
        {
            for (int i = 0; i < indexCount; i++) sm.Indices[i] = (int)r.ReadU32();
        }
        else
        {
            // Sixteen-bit indices are widened to int without a sign change.
            for (int i = 0; i < indexCount; i++) sm.Indices[i] = r.ReadU16();
        }

        // Optional sub-chunks
        while (r.Tell + 6 <= r.Length)
        {
            // The loop runs only while a full 6-byte header remains; mark is the point to rewind
            // to if the header is invalid.
            int mark = r.Tell;
            // Peeking leaves an unrecognised chunk unconsumed, so the caller's loop reads it as a
            // mesh-level chunk.
            ushort? nid = r.PeekChunkId();
            if (nid == null || !(nid == M_GEOMETRY || nid == M_SUBMESH_OPERATION
                || nid == M_SUBMESH_BONE_ASSIGNMENT || nid == M_SUBMESH_TEXTURE_ALIAS))
                break;            // anything unrecognised ends the sub-mesh
            // Past the declared end, only the sub-mesh's own geometry (when it has none yet) and
            // operation chunks are still consumed. Bone assignments, texture aliases and a
            // mesh-level shared geometry are left in place for the outer loop.
            if (r.Tell >= end && !(nid == M_GEOMETRY && !sm.UseSharedVertices && sm.Geometry == null)
                && nid != M_SUBMESH_OPERATION)
                break;             // boundary reached → leave for outer loop
            ushort cid; uint len; int dend;
            r.ReadChunkHeader(out cid, out len, out dend);
            // Rewinding to mark leaves the bad header unread, so the caller sees the cursor where
            // this chunk began.
            if (!IsValidChunkSpan(r, mark, len, dend)) { r.Seek(mark); break; }
            if (cid == M_GEOMETRY)
            {
                // The sub-mesh geometry is bounded by its own chunk end, not by the sub-mesh end.
                sm.Geometry = ParseGeometry(r, dend);
            }
            else if (cid == M_SUBMESH_OPERATION)
            {
                // Only the first 16-bit value is read; without this chunk the default of 4 stays.
                sm.Operation = r.ReadU16();
            }
            SkipToChunkEnd(r, dend);   // always forward → strict progress
        }
        return sm;
    }

    // ─── vertex format helpers ──────────────────────────────────────

    static float[] ExtractAttr(Geometry geo, ushort semantic, int components)
    {
        // Only the first element with the requested semantic is used.
        VertexElement elem = null;
        foreach (var e in geo.Elements)
            if (e.Semantic == semantic)
            {
                elem = e;
                break;
            }
        if (elem == null) return null;

        // A missing buffer or stride gives null, which GeometryToArrays turns into an error for
        // positions only.
        if (!geo.Buffers.TryGetValue(elem.Source, out var buf)) return null;
        if (!geo.VertexSizes.TryGetValue(elem.Source, out int stride)) return null;

        // Determine component count by VET type
        int compSrc = elem.Type switch
        {
            VET_FLOAT1 => 1, VET_FLOAT2 => 2, VET_FLOAT3 => 3, VET_FLOAT4 => 4,
            _ => 0,
        };
        if (compSrc == 0) return null;

        // FLOAT2 positions requested as 3 components give copy 2, and the third component is
        // filled with 0.
        int copy = Math.Min(components, compSrc);
        if (geo.VertexCount > 0)
        {
            // Each vertex's read must fit inside one stride, starting at the element offset.
            if (stride < elem.Offset + copy * 4)
                throw new InvalidDataException("vertex element exceeds vertex size");
            // With 10 vertices, stride 32, offset 12 and 3 floats, the last byte is 9*32+12+12 =
            // 312, which must not exceed the buffer length.
            long lastByte = (long)(geo.VertexCount - 1) * stride + elem.Offset + copy * 4;
            if (lastByte > buf.Length)
                throw new InvalidDataException("vertex element exceeds vertex buffer");
        }
        float[] flat = new float[geo.VertexCount * components];
        for (int v = 0; v < geo.VertexCount; v++)
        {
            int baseByte = v * stride + elem.Offset;
            int dst = v * components;
            for (int c = 0; c < copy; c++)
                flat[dst + c] = BitConverter.ToSingle(buf, baseByte + c * 4);
            for (int c = copy; c < components; c++)
                flat[dst + c] = 0f;
        }
        return flat;
    }

    static Vector3[] ToVector3(float[] flat)
    {
        // Input lengths here are always multiples of 3, since ExtractAttr was called with 3
        // components.
        int n = flat.Length / 3;
        var arr = new Vector3[n];
        for (int i = 0; i < n; i++)
            arr[i] = new Vector3(flat[i*3], flat[i*3+1], flat[i*3+2]);
        return arr;
    }

    static Vector2[] ToVector2(float[] flat)
    {
        int n = flat.Length / 2;
        var arr = new Vector2[n];
        for (int i = 0; i < n; i++)
            arr[i] = new Vector2(flat[i*2], flat[i*2+1]);
        return arr;
    }

    // ─── data types ─────────────────────────────────────────────────

    public sealed class VertexElement
    {
        /// <summary>
        /// Index is read from the file but not used by ExtractAttr.
        /// </summary>
        public ushort Source, Type, Semantic, Offset, Index;
    }

    public sealed class Geometry
    {
        public int VertexCount;
        public readonly List<VertexElement> Elements = new List<VertexElement>();
        /// <summary>
        /// Both dictionaries are keyed by the buffer index from the vertex buffer chunk.
        /// </summary>
        public readonly Dictionary<int, byte[]> Buffers = new Dictionary<int, byte[]>();
        public readonly Dictionary<int, int> VertexSizes = new Dictionary<int, int>();
    }

    public sealed class SubMesh
    {
        /// <summary>
        /// Null unless the sub-mesh had its own geometry chunk.
        /// </summary>
        public Geometry Geometry;
        public string Material = "";
        /// <summary>
        /// The parsed flag always overwrites this default.
        /// </summary>
        public bool UseSharedVertices = true;
        public int[] Indices = Array.Empty<int>();
        public ushort Operation = 4;   // default = OT_TRIANGLE_LIST
    }

    public sealed class OgreMeshData
    {
        /// <summary>
        /// Null when the mesh chunk had no geometry chunk.
        /// </summary>
        public Geometry Shared;
        public readonly List<SubMesh> SubMeshes = new List<SubMesh>();
        /// <summary>
        /// Nullable, so a mesh without a bounds chunk can be told apart from zero bounds.
        /// </summary>
        public Vector3? BoundsMin, BoundsMax;
        public float BoundsRadius;
        public string Version = "";
    }

    public sealed class GeometryArrays
    {
        public int    VertexCount;
        public Vector3[] Positions;
        public Vector3[] Normals;
        public Vector2[] Uvs;
    }

    // ─── reader ─────────────────────────────────────────────────────

    sealed class MeshReader
    {
        /// <summary>
        /// Holds the caller's array itself, not a copy.
        /// </summary>
        readonly byte[] _data;
        int _pos;

        public MeshReader(byte[] data) { _data = data; _pos = 0; }

        public int Tell => _pos;
        public int Length => _data.Length;
        public bool Eof => _pos >= _data.Length;

        /// <summary>
        /// No bounds check here; the seeks in this class target chunk ends that were checked or
        /// clamped, or a saved mark.
        /// </summary>
        public void Seek(int pos) => _pos = pos;

        public ushort? PeekChunkId()
        {
            // Returns null when fewer than 2 bytes remain, without moving the cursor.
            if (_data.Length - _pos < 2) return null;
            return BitConverter.ToUInt16(_data, _pos);
        }

        public void ReadChunkHeader(out ushort id, out uint length, out int dataEnd)
        {
            int headerStart = _pos;
            id = ReadU16();
            length = ReadU32();
            // The int cast can wrap for large lengths, so callers check the result with
            // IsValidChunkSpan.
            dataEnd = headerStart + (int)length;
        }

        public byte[] Read(int n)
        {
            // Out-of-range reads throw before any copy, leaving the cursor unchanged.
            if (_pos + n > _data.Length)
                throw new EndOfStreamException($"need {n} bytes at {_pos}, have {_data.Length - _pos}");
            var arr = new byte[n];
            Buffer.BlockCopy(_data, _pos, arr, 0, n);
            _pos += n;
            return arr;
        }

        public byte ReadU8() => Read(1)[0];
        public bool ReadBool() => ReadU8() != 0;

        public ushort ReadU16()
        {
            Ensure(2);
            ushort v = BitConverter.ToUInt16(_data, _pos);
            _pos += 2;
            return v;
        }

        public uint ReadU32()
        {
            Ensure(4);
            uint v = BitConverter.ToUInt32(_data, _pos);
            _pos += 4;
            return v;
        }

        public float ReadF32()
        {
            Ensure(4);
            float v = BitConverter.ToSingle(_data, _pos);
            _pos += 4;
            return v;
        }

        void Ensure(int n)
        {
            if (_pos + n > _data.Length)
                throw new EndOfStreamException($"need {n} bytes at {_pos}, have {_data.Length - _pos}");
        }

        /// <summary>Read a newline-terminated string (consumes the \n).</summary>
        public string ReadStringNl()
        {
            int start = _pos;
            while (_pos < _data.Length && _data[_pos] != 0x0A) _pos++;
            string s = Encoding.UTF8.GetString(_data, start, _pos - start);
            if (_pos < _data.Length) _pos++;     // skip \n
            return s;
        }
    }
}
