// Replacement for the AssimpNet library, which NuGet does not serve here. It holds only the
// members that GpuBoids calls, under AssimpNet's names, so the real package can take its place.
// It reads a Wavefront OBJ file (v, vt, vn, f) and the .mtl file its mtllib names (Ka, Kd, Ks,
// Ns) into one mesh. Every face corner becomes its own vertex and faces keep their corner count.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Assimp
{
    public struct Vector3D
    {
        public float X, Y, Z;

        public Vector3D(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    public struct Color4D
    {
        public float R, G, B, A;

        public Color4D(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }
    }

    public class Face
    {
        public List<int> Indices { get; } = new List<int>();

        public int IndexCount { get { return Indices.Count; } }
    }

    public class Material
    {
        public Color4D ColorAmbient { get; set; }
        public Color4D ColorDiffuse { get; set; }
        public Color4D ColorSpecular { get; set; }
        public float Shininess { get; set; }
    }

    public class Mesh
    {
        public List<Vector3D> Vertices { get; } = new List<Vector3D>();
        public List<Vector3D> Normals { get; } = new List<Vector3D>();
        public List<Vector3D>[] TextureCoordinateChannels { get; } = { new List<Vector3D>() };
        public List<Face> Faces { get; } = new List<Face>();
        public int MaterialIndex { get; set; }

        public bool HasTextureCoords(int channel)
        {
            return channel < TextureCoordinateChannels.Length && TextureCoordinateChannels[channel].Count > 0;
        }
    }

    public class Scene
    {
        public List<Mesh> Meshes { get; } = new List<Mesh>();
        public List<Material> Materials { get; } = new List<Material>();
    }

    public class AssimpContext
    {
        public Scene ImportFile(string file)
        {
            var scene = new Scene();
            var mesh = new Mesh();
            var positions = new List<Vector3D>();
            var uvs = new List<Vector3D>();
            var normals = new List<Vector3D>();
            var materialNames = new List<string>();

            foreach (string line in File.ReadAllLines(file))
            {
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;
                switch (parts[0])
                {
                    case "v": positions.Add(ReadVector(parts)); break;
                    case "vt": uvs.Add(ReadVector(parts)); break;
                    case "vn": normals.Add(ReadVector(parts)); break;
                    case "mtllib":
                        ReadMaterials(Path.Combine(Path.GetDirectoryName(file), parts[1]), scene, materialNames);
                        break;
                    // Every face stays in the single mesh, and a later usemtl only replaces its
                    // material index; Assimp instead splits an OBJ into one mesh per material.
                    case "usemtl": mesh.MaterialIndex = Math.Max(materialNames.IndexOf(parts[1]), 0); break;
                    case "f":
                        var face = new Face();
                        for (int i = 1; i < parts.Length; i++)
                        {
                            // A corner is v, v/vt, v//vn or v/vt/vn; indices count from 1, or back
                            // from the end when negative.
                            string[] refs = parts[i].Split('/');
                            face.Indices.Add(mesh.Vertices.Count);
                            mesh.Vertices.Add(positions[Index(refs[0], positions.Count)]);
                            if (refs.Length > 1 && refs[1].Length > 0)
                                mesh.TextureCoordinateChannels[0].Add(uvs[Index(refs[1], uvs.Count)]);
                            // Texture coordinates and normals are added only for corners that name
                            // them, so those lists can be shorter than Vertices and fall out of
                            // step with it; in Assimp each of them is either empty or exactly as
                            // long as Vertices.
                            if (refs.Length > 2 && refs[2].Length > 0)
                                mesh.Normals.Add(normals[Index(refs[2], normals.Count)]);
                        }
                        mesh.Faces.Add(face);
                        break;
                }
            }

            if (scene.Materials.Count == 0)
                scene.Materials.Add(new Material());
            scene.Meshes.Add(mesh);
            return scene;
        }

        private static void ReadMaterials(string file, Scene scene, List<string> names)
        {
            Material material = null;
            foreach (string line in File.ReadAllLines(file))
            {
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;
                if (parts[0] == "newmtl")
                {
                    material = new Material();
                    scene.Materials.Add(material);
                    names.Add(parts[1]);
                }
                else if (material != null)
                {
                    switch (parts[0])
                    {
                        case "Ka": material.ColorAmbient = ReadColour(parts); break;
                        case "Kd": material.ColorDiffuse = ReadColour(parts); break;
                        case "Ks": material.ColorSpecular = ReadColour(parts); break;
                        case "Ns": material.Shininess = ReadVector(parts).X; break;
                    }
                }
            }
        }

        private static Vector3D ReadVector(string[] parts)
        {
            var v = new float[3];
            for (int i = 1; i < parts.Length && i <= 3; i++)
                v[i - 1] = float.Parse(parts[i], CultureInfo.InvariantCulture);
            return new Vector3D(v[0], v[1], v[2]);
        }

        private static Color4D ReadColour(string[] parts)
        {
            Vector3D c = ReadVector(parts);
            return new Color4D(c.X, c.Y, c.Z, 1.0f);
        }

        private static int Index(string text, int count)
        {
            int index = int.Parse(text, CultureInfo.InvariantCulture);
            return index < 0 ? count + index : index - 1;
        }
    }
}
