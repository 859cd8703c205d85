/*
 * Builds a PolygonObject from the first mesh of an imported file. Each mesh vertex becomes a
 * VertexEntry with w = 1, its first UV channel (or zero if there is none) and its normal. The base
 * class then fills its buffers from these vertices and the mesh faces, and loads the textures. The
 * mesh's material supplies the ambient, diffuse and specular colours and the shininess.
 */
using OpenTK;
using Assimp;

namespace GpuBoids
{
    /// <summary>
    /// A PolygonObject whose first mesh and material are imported from a file through Assimp.
    /// </summary>
    public class ObjFilePolygonObject : PolygonObject
    {
        public ObjFilePolygonObject(int programHandle, string objFile, Vector3 translation, float scale, string[] texturePaths)
            : base(programHandle, translation, scale)
        {
            Scene scene = new AssimpContext().ImportFile(objFile);
            Mesh mesh = scene.Meshes[0];

            VertexEntry[] vertices = new VertexEntry[mesh.Vertices.Count];
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3D p = mesh.Vertices[i];
                Vector3D uv = mesh.HasTextureCoords(0) ? mesh.TextureCoordinateChannels[0][i] : new Vector3D();
                // Normals are read per vertex without a check, so the mesh must have a normal for
                // every vertex.
                Vector3D n = mesh.Normals[i];
                vertices[i] = new VertexEntry(new Vector4(p.X, p.Y, p.Z, 1.0f), new Vector2(uv.X, uv.Y), new Vector3(n.X, n.Y, n.Z));
            }

            createVertexArrayBuffer(vertices);
            createFaceBuffer(mesh);
            int w, h;
            createTextures(texturePaths, out w, out h);

            material = scene.Materials[mesh.MaterialIndex];
            ambientColor = toColorVector(material.ColorAmbient);
            diffuseColor = toColorVector(material.ColorDiffuse);
            specularColor = toColorVector(material.ColorSpecular);
            shininess = material.Shininess;
        }
    }
}
