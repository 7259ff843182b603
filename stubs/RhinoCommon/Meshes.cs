// Stand-in for RhinoCommon's geometry objects (Rhino itself is not rebuilt). There is no NURBS
// kernel: a Brep, Surface or Extrusion holds the mesh of each face it is made of.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        public abstract ObjectType ObjectType { get; }
        public abstract GeometryBase Duplicate();
        public abstract bool Transform(Transform xform);
        public abstract BoundingBox GetBoundingBox(bool accurate);
    }

    public struct MeshFace
    {
        public int A, B, C, D;
        public bool IsQuad => C != D;
    }

    /// <summary>
    /// RhinoCommon's vertex list hands out single-precision Point3f by default; this stub stores
    /// and returns double-precision Point3d.
    /// </summary>
    public sealed class MeshVertexList : List<Point3d>
    {
        public int Add(double x, double y, double z) { Add(new Point3d(x, y, z)); return Count - 1; }
    }

    public sealed class MeshFaceList : List<MeshFace>
    {
        public int AddFace(int a, int b, int c) => AddFace(a, b, c, c);
        public int AddFace(int a, int b, int c, int d) { Add(new MeshFace { A = a, B = b, C = c, D = d }); return Count - 1; }

        public bool ConvertQuadsToTriangles()
        {
            var triangles = new List<MeshFace>();
            foreach (var f in this)
            {
                triangles.Add(new MeshFace { A = f.A, B = f.B, C = f.C, D = f.C });
                if (f.IsQuad) triangles.Add(new MeshFace { A = f.A, B = f.C, C = f.D, D = f.D });
            }
            bool changed = triangles.Count != Count;
            Clear();
            AddRange(triangles);
            return changed;
        }
    }

    public sealed class MeshVertexNormalList : List<Vector3d>
    {
        private readonly Mesh _mesh;
        internal MeshVertexNormalList(Mesh mesh) { _mesh = mesh; }

        /// <summary>Each vertex gets the unit sum of the area-weighted normals of its faces.</summary>
        public bool ComputeNormals()
        {
            var sums = new Vector3d[_mesh.Vertices.Count];
            foreach (var f in _mesh.Faces)
            {
                var v = _mesh.Vertices;
                var n = Vector3d.CrossProduct(v[f.B] - v[f.A], v[f.C] - v[f.A]);
                if (f.IsQuad) n = n + Vector3d.CrossProduct(v[f.C] - v[f.A], v[f.D] - v[f.A]);
                foreach (int i in f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C }) sums[i] = sums[i] + n;
            }
            Clear();
            foreach (var s in sums)
            {
                var unit = s;
                unit.Unitize();
                Add(unit);
            }
            return true;
        }
    }

    public sealed class MeshingParameters
    {
        /// <summary>
        /// This gives an empty object, and meshing parameters have no effect in the stub; in Rhino
        /// this preset sets render-quality meshing parameters.
        /// </summary>
        public static MeshingParameters QualityRenderMesh => new MeshingParameters();
    }

    public class Mesh : GeometryBase
    {
        public Mesh() { Normals = new MeshVertexNormalList(this); }

        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshVertexNormalList Normals { get; }
        public MeshFaceList Faces { get; } = new MeshFaceList();

        public override ObjectType ObjectType => ObjectType.Mesh;

        public Mesh DuplicateMesh()
        {
            var copy = new Mesh();
            copy.Append(this);
            return copy;
        }

        public override GeometryBase Duplicate() => DuplicateMesh();

        /// <summary>Adds the other mesh's vertices and faces; normals are kept only if both have them.</summary>
        public void Append(Mesh other)
        {
            bool keepNormals = Normals.Count == Vertices.Count && other.Normals.Count == other.Vertices.Count;
            if (!keepNormals) Normals.Clear();
            int offset = Vertices.Count;
            Vertices.AddRange(other.Vertices);
            if (keepNormals) Normals.AddRange(other.Normals);
            foreach (var f in other.Faces) Faces.AddFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset);
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++) Vertices[i] = xform * Vertices[i];
            for (int i = 0; i < Normals.Count; i++)
            {
                var n = xform * Normals[i];
                n.Unitize();
                Normals[i] = n;
            }
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Vertices);

        /// <summary>One copy of each face mesh of the Brep.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) =>
            brep.FaceMeshes.Select(m => m.DuplicateMesh()).ToArray();
    }

    /// <summary>Geometry made of faces, each held as a mesh.</summary>
    public abstract class FacedGeometry : GeometryBase
    {
        public List<Mesh> FaceMeshes { get; } = new List<Mesh>();

        protected T CopyInto<T>(T copy) where T : FacedGeometry
        {
            copy.FaceMeshes.AddRange(FaceMeshes.Select(m => m.DuplicateMesh()));
            return copy;
        }

        public override bool Transform(Transform xform) => FaceMeshes.All(m => m.Transform(xform));

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(FaceMeshes.SelectMany(m => m.Vertices));
    }

    public class Brep : FacedGeometry
    {
        public override ObjectType ObjectType => ObjectType.Brep;
        public override GeometryBase Duplicate() => CopyInto(new Brep());
    }

    public class Surface : FacedGeometry
    {
        public override ObjectType ObjectType => ObjectType.Surface;
        public override GeometryBase Duplicate() => CopyInto(new Surface());
        public Brep ToBrep() => CopyInto(new Brep());
    }

    public class Extrusion : Surface
    {
        public override ObjectType ObjectType => ObjectType.Extrusion;
        public override GeometryBase Duplicate() => CopyInto(new Extrusion());
    }

    /// <summary>No curve geometry exists here; the type is only a target of Replace.</summary>
    public abstract class Curve : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Curve;
    }
}
