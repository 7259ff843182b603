/*
 * Turns Rhino geometry into a mesh, reads its vertex positions and unit normals, and draws
 * area-weighted random surface samples. EnsureMesh returns a Mesh unchanged; a Brep, Surface or
 * Extrusion is meshed through a Brep, and all the resulting parts are appended into one mesh.
 * SurfaceSamples triangulates a copy and reads it through VerticesAndNormals. It then builds a
 * cumulative-area table over non-degenerate triangles, picks a triangle with LowerBound, and
 * places a uniform point inside it with barycentric weights, also used to blend the vertex
 * normals.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace ScanAlignRhino.Algorithm;

public static class MeshSampling
{
    public static Mesh EnsureMesh(GeometryBase geometry)
    {
        if (geometry is Mesh mesh)
            return mesh;

        // The `as` cast gives null for non-Brep input, and the Surface and Extrusion conversions
        // are then tried in turn.
        Brep brep = geometry as Brep;
        if (brep == null && geometry is Surface surface)
            brep = surface.ToBrep();
        if (brep == null && geometry is Extrusion extrusion)
            brep = extrusion.ToBrep();
        if (brep == null)
            throw new ArgumentException($"Tipo di geometria non supportato: {geometry.GetType().Name}. Servono Mesh, Brep, Surface o Extrusion.");

        var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.QualityRenderMesh);
        if (meshes == null || meshes.Length == 0)
            throw new InvalidOperationException("Impossibile generare una mesh dalla geometria Brep/Surface.");

        var result = new Mesh();
        foreach (var part in meshes)
            result.Append(part);
        return result;
    }

    public static (Point3d[] Points, Vector3d[] Normals) VerticesAndNormals(Mesh mesh)
    {
        // This recomputes normals on the mesh that was passed in, so the caller's mesh is
        // modified; SurfaceSamples avoids this by passing a duplicate.
        if (mesh.Normals.Count != mesh.Vertices.Count)
        {
            mesh.Normals.ComputeNormals();
        }

        int n = mesh.Vertices.Count;
        if (n < 3)
            throw new InvalidOperationException("La mesh contiene meno di 3 vertici.");

        var points = new Point3d[n];
        var normals = new Vector3d[n];

        for (int i = 0; i < n; i++)
        {
            var position = mesh.Vertices[i];
            points[i] = new Point3d(position.X, position.Y, position.Z);

            var normal = mesh.Normals[i];
            var unit = new Vector3d(normal.X, normal.Y, normal.Z);
            unit.Unitize();
            normals[i] = unit;
        }

        return (points, normals);
    }

    public static (Point3d[] Points, Vector3d[] Normals) SurfaceSamples(Mesh sourceMesh, int count, Random rng)
    {
        // Triangolazione su una copia della mesh: i triangoli degeneri
        // (area nulla) vengono esclusi dal campionamento pesato per area.
        var surface = sourceMesh.DuplicateMesh();
        // Splitting quads lets every face be read as one triangle through A, B and C.
        surface.Faces.ConvertQuadsToTriangles();
        var (vertices, normals) = VerticesAndNormals(surface);

        int triangleCount = surface.Faces.Count;
        if (triangleCount == 0)
            throw new InvalidOperationException("La mesh non contiene triangoli validi.");

        var faceA = new int[triangleCount];
        var faceB = new int[triangleCount];
        var faceC = new int[triangleCount];
        for (int i = 0; i < triangleCount; i++)
        {
            var face = surface.Faces[i];
            faceA[i] = face.A;
            faceB[i] = face.B;
            faceC[i] = face.C;
        }
        var areas = new double[triangleCount];
        var valid = new List<int>(triangleCount);
        for (int i = 0; i < triangleCount; i++)
        {
            // The cross-product length is twice the triangle area; only proportions matter for the
            // weighting.
            var area = Vector3d.CrossProduct(
                vertices[faceB[i]] - vertices[faceA[i]],
                vertices[faceC[i]] - vertices[faceA[i]]).Length;
            areas[i] = area;
            if (!double.IsNaN(area) && !double.IsInfinity(area) && area > LinearAlgebraUtils.Epsilon)
                valid.Add(i);
        }

        if (valid.Count == 0)
            throw new InvalidOperationException("Tutti i triangoli della mesh sono degeneri.");

        var cumulative = new double[valid.Count];
        double acc = 0.0;
        for (int i = 0; i < valid.Count; i++)
        {
            acc += areas[valid[i]];
            cumulative[i] = acc;
        }
        double totalArea = cumulative[cumulative.Length - 1];

        var samples = new Point3d[count];
        var sampleNormals = new Vector3d[count];

        for (int s = 0; s < count; s++)
        {
            // u is uniform in [0, totalArea), so a triangle is picked with probability
            // proportional to its area. For example, cumulative [2, 5, 6] with u = 3.1 picks index
            // 1.
            double u = rng.NextDouble() * totalArea;
            int left = LowerBound(cumulative, u);
            int faceIndex = valid[left];

            int a = faceA[faceIndex];
            int b = faceB[faceIndex];
            int c = faceC[faceIndex];

            // Taking the square root of r1 spreads points uniformly over the triangle instead of
            // crowding them toward vertex a; the three weights always sum to 1.
            double r1sqrt = Math.Sqrt(rng.NextDouble());
            double r2 = rng.NextDouble();
            double wa = 1.0 - r1sqrt;
            double wb = r1sqrt * (1.0 - r2);
            double wc = r1sqrt * r2;

            var pa = vertices[a];
            var pb = vertices[b];
            var pc = vertices[c];
            samples[s] = new Point3d(
                pa.X * wa + pb.X * wb + pc.X * wc,
                pa.Y * wa + pb.Y * wb + pc.Y * wc,
                pa.Z * wa + pb.Z * wb + pc.Z * wc);

            var na = normals[a];
            var nb = normals[b];
            var nc = normals[c];
            var nm = new Vector3d(
                na.X * wa + nb.X * wb + nc.X * wc,
                na.Y * wa + nb.Y * wb + nc.Y * wc,
                na.Z * wa + nb.Z * wb + nc.Z * wc);
            // When opposing vertex normals cancel out, the face normal from the cross product is
            // used instead.
            if (nm.Length <= LinearAlgebraUtils.Epsilon)
            {
                nm = Vector3d.CrossProduct(pb - pa, pc - pa);
            }
            nm.Unitize();
            sampleNormals[s] = nm;
        }

        return (samples, sampleNormals);
    }

    /// <summary>
    /// Returns the first index whose cumulative value is at least the target, or the last index if
    /// none is. The array must be non-empty.
    /// </summary>
    private static int LowerBound(double[] cumulative, double target)
    {
        int lo = 0;
        int hi = cumulative.Length - 1;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (cumulative[mid] < target) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }
}
