/*
 * Holds the GPU resources for one triangle mesh drawn with a given shader program: a vertex array
 * over an interleaved vertex buffer, an index buffer, and a list of 2D textures loaded from image
 * files. The protected create methods fill these handles. Bind then selects the program, the
 * vertex array and the textures, and Draw issues an indexed triangle draw using the index width
 * and count that createFaceBuffer recorded. Bind reads textureHandles[0], so at least one texture
 * must be created first. Dispose deletes every handle the create methods made.
 */
using OpenTK;
using OpenTK.Graphics.OpenGL;
using System;
using System.Collections.Generic;
using System.Linq;
using Assimp;

namespace GpuBoids
{
    public class PolygonObject : IDisposable
    {
        protected int programHandle;
        protected int vertexArrayHandle;
        protected int vertexBufferHandle;
        protected int faceBufferHandle;
        protected int vertexCount;
        protected bool bigIndex;
        protected Matrix4 modelMatrix;
        protected Vector3 ambientColor;
        protected Vector3 diffuseColor;
        protected Vector3 specularColor;
        protected float shininess;
        protected Material material;
        protected Vector3 translation;
        protected float scale;
        private const float SCALEFACTOR = 1.0f;
        protected List<int> textureHandles = new List<int>();

        public PolygonObject(int programHandle, Vector3 translation, float scale)
        {
            this.programHandle = programHandle;
            this.translation = translation;
            this.scale = scale;
        }

        /// <summary>
        /// Describes three float attributes that all read from binding point 0. Location 0 is four
        /// floats at offset 0, location 1 is two floats at offset 16, and location 2 is three
        /// floats at offset 24, so VertexEntry.size must be at least 36 bytes and serves as the
        /// stride. The vertex array and the array buffer are left bound.
        /// </summary>
        protected void createVertexArrayBuffer(VertexEntry[] vertices)
        {
            vertexArrayHandle = GL.GenVertexArray();
            vertexBufferHandle = GL.GenBuffer();

            GL.BindVertexArray(vertexArrayHandle);
            GL.BindBuffer(BufferTarget.ArrayBuffer, vertexBufferHandle);

            // Buffer storage is immutable, so its size is fixed here and later changes must fit
            // within it; MapWriteBit only permits mapping it for writing.
            GL.NamedBufferStorage(vertexBufferHandle, VertexEntry.size * vertices.Length, vertices, BufferStorageFlags.MapWriteBit);

            GL.VertexArrayAttribBinding(vertexArrayHandle, 0, 0);
            GL.EnableVertexArrayAttrib(vertexArrayHandle, 0);
            GL.VertexArrayAttribFormat(vertexArrayHandle, 0, 4, VertexAttribType.Float, false, 0);

            GL.VertexArrayAttribBinding(vertexArrayHandle, 1, 0);
            GL.EnableVertexArrayAttrib(vertexArrayHandle, 1);
            GL.VertexArrayAttribFormat(vertexArrayHandle, 1, 2, VertexAttribType.Float, false, 16);

            GL.VertexArrayAttribBinding(vertexArrayHandle, 2, 0);
            GL.EnableVertexArrayAttrib(vertexArrayHandle, 2);
            GL.VertexArrayAttribFormat(vertexArrayHandle, 2, 3, VertexAttribType.Float, false, 24);

            // Attaches the vertex buffer to binding point 0 at offset zero, which connects it to
            // all three attribute formats above.
            GL.VertexArrayVertexBuffer(vertexArrayHandle, 0, vertexBufferHandle, IntPtr.Zero, VertexEntry.size);

        }

        /// <summary>
        /// Accepts only triangles. It sets bigIndex if any index needs more than 16 bits, then
        /// uploads the flattened indices as uint or ushort. vertexCount ends up as the index count:
        /// 10 faces give 30.
        /// </summary>
        protected void createFaceBuffer(Mesh mesh)
        {
            GL.GenBuffers(1, out faceBufferHandle);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, faceBufferHandle);

            var faces = mesh.Faces;
            int noOfFaces = 0;
            // Reset so that a repeated call does not keep a 32-bit flag from an earlier mesh.
            bigIndex = false;

            foreach (var item in faces)
            {
                // Any face that is not a triangle throws before any index data is uploaded,
                // although the buffer has already been generated and bound.
                if (item.IndexCount != 3)
                    throw new Exception();
                noOfFaces++;

                // Index 65535 still fits in a ushort; 65536 or more switches the whole buffer to
                // 32-bit indices.
                if (item.Indices.Any(idx => idx > ushort.MaxValue))
                    bigIndex = true;
            }

            // For example, 100 triangles give 300 indices, which take 600 bytes as ushort or 1200
            // bytes as uint.
            vertexCount = noOfFaces * 3;

            if (bigIndex)
            {
                uint[] triIndices = new uint[vertexCount];
                int blobSize = vertexCount * sizeof(uint);
                int count = 0;

                // SelectMany yields three indices per face in face order, so count ends exactly at
                // vertexCount.
                foreach (var idx in faces.SelectMany(face => face.Indices))
                    triIndices[count++] = (uint)idx;

                GL.BufferData(BufferTarget.ElementArrayBuffer, (IntPtr)blobSize, triIndices, BufferUsageHint.StaticDraw);
            }
            else
            {
                ushort[] triIndices = new ushort[vertexCount];
                int blobSize = vertexCount * sizeof(ushort);
                int count = 0;

                foreach (var idx in faces.SelectMany(face => face.Indices))
                    triIndices[count++] = (ushort)idx;

                GL.BufferData(BufferTarget.ElementArrayBuffer, (IntPtr)blobSize, triIndices, BufferUsageHint.StaticDraw);
            }

            GL.BindBuffer(BufferTarget.ElementArrayBuffer, 0);
        }

        /// <summary>
        /// Creates one texture per file in the same order as fileNames, so the first file becomes
        /// the diffuse texture in Bind. w and h come out as the size of the last file, or 0 for an
        /// empty array. The new handles are appended to textureHandles.
        /// </summary>
        protected void createTextures(string[] fileNames, out int w, out int h)
        {
            int[] handles = new int[fileNames.Length];
            GL.CreateTextures(TextureTarget.Texture2D, fileNames.Length, handles);

            int count = 0;
            w = 0;
            h = 0;
            foreach (var fileName in fileNames)
            {
                var bitmap = loadTexture(fileName, out w, out h);

                GL.BindTexture(TextureTarget.Texture2D, handles[count]);
                // One level of immutable Rgba32f storage is sized to this image, so each texture
                // has no mipmaps and its size is fixed.
                GL.TextureStorage2D(handles[count], 1, SizedInternalFormat.Rgba32f, w, h);
                GL.TextureSubImage2D(handles[count], 0, 0, 0, w, h, OpenTK.Graphics.OpenGL.PixelFormat.Rgba, PixelType.Float, bitmap);

                count++;
            }
            foreach (var item in handles)
            {
                textureHandles.Add(item);
            }
        }

        /// <summary>
        /// Locks the image as 24-bit RGB and writes four floats per pixel in the range 0 to 1, row
        /// by row starting at Scan0. A 2 by 2 image gives 16 floats.
        /// </summary>
        protected unsafe float[] loadTexture(string filename, out int w, out int h)
        {
            float[] bitmapData;
            using (System.Drawing.Image image = System.Drawing.Image.FromFile(filename))
            {
                System.Drawing.Bitmap bitmap = (System.Drawing.Bitmap)image;
                w = bitmap.Width;
                h = bitmap.Height;

                bitmapData = new float[w * h * 4];   //RGBA
                int count = 0;                    //index counter

                System.Drawing.Imaging.BitmapData bitmapPixelData = null;
                // Must match Format24bppRgb in the LockBits call, because the pointer advances by
                // this many bytes per pixel.
                var bytePerPixel = 3;
                try
                {
                    //lock place in memory of bitmap to iterate it brutally all fast and stuff
                    bitmapPixelData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    byte* scan0 = (byte*)bitmapPixelData.Scan0.ToPointer(); //0 scan

                    var stride = bitmapPixelData.Stride;
                    // Rows are padded up to a multiple of four bytes. For example, width 3 gives
                    // 9 bytes of pixels, a 12-byte stride and 3 bytes of padding.
                    var padding = stride - bitmapPixelData.Width * bytePerPixel;

                    for (int i = 0; i < bitmapPixelData.Height; ++i)
                    {
                        for (int j = 0; j < bitmapPixelData.Width; ++j)
                        {
                            // GDI+ stores pixels in blue-green-red order, so bytes 2, 1 and 0
                            // give red, green and blue.
                            bitmapData[count++] = scan0[2] / 255f;
                            bitmapData[count++] = scan0[1] / 255f;
                            bitmapData[count++] = *scan0 / 255f;
                            // Alpha is always 1 because the 24-bit format carries none.
                            bitmapData[count++] = 1.0f;

                            scan0 += bytePerPixel;//R+G+B
                        }
                        //skip row padding
                        scan0 += padding;
                    }
                }
                finally
                {
                    // Runs even if conversion throws, so the bitmap is never left locked.
                    bitmap.UnlockBits(bitmapPixelData);
                }
            }
            return bitmapData;
        }

        /// <summary>
        /// Points the diffuseTexture sampler at unit 0 and binds the first texture there. If the
        /// shader declares lightMaps, every texture i, including the first, goes to unit 2 + i.
        /// Unit 1 is left untouched. Draw relies on the program and vertex array selected here.
        /// </summary>
        public void Bind()
        {
            GL.UseProgram(programHandle);
            GL.BindVertexArray(vertexArrayHandle);
            GL.Uniform1(GL.GetUniformLocation(programHandle, "diffuseTexture"), 0);
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, textureHandles[0]);

            int lightMapidx = GL.GetUniformLocation(programHandle, "lightMaps");
            // GetUniformLocation returns -1 when the uniform is absent or inactive, which skips
            // the light map loop.
            if (lightMapidx >= 0)
            {
                for (int i = 0; i < textureHandles.Count; i++)
                {
                    // Element i of the sampler array is set at location lightMapidx + i, because
                    // GL gives array elements consecutive locations.
                    GL.Uniform1(lightMapidx + i, 2 + i);

                    GL.ActiveTexture(TextureUnit.Texture2 + i);
                    GL.BindTexture(TextureTarget.Texture2D, textureHandles[i]);
                }
            }
        }

        /// <summary>
        /// The unit is an offset from Texture0, so 2 clears Texture2.
        /// </summary>
        public void UnBindTexture(int textureUnit)
        {
            GL.ActiveTexture(TextureUnit.Texture0 + textureUnit);
            GL.BindTexture(TextureTarget.Texture2D, 0);
        }

        public void BindVertexArray()
        {
            GL.BindVertexArray(vertexArrayHandle);
        }

        /// <summary>
        /// Virtual so that subclasses can replace the draw. It uses whatever program and vertex
        /// array are bound, normally by Bind.
        /// </summary>
        public virtual void Draw()
        {
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, faceBufferHandle);
            // The index type must match the width chosen in createFaceBuffer, and vertexCount
            // already holds the number of indices.
            DrawElementsType indexType = bigIndex ? DrawElementsType.UnsignedInt : DrawElementsType.UnsignedShort;
            GL.DrawElements(OpenTK.Graphics.OpenGL.PrimitiveType.Triangles, vertexCount, indexType, IntPtr.Zero);
        }

        public Matrix4 getModelMatrix()
        {
            // The scale is applied before the translation: with scale 2 and translation (1,0,0),
            // the point (1,0,0) maps to (3,0,0).
            return Matrix4.CreateScale(scale) * Matrix4.CreateTranslation(translation);
        }

        public Material getMaterial()
        {
            return material;
        }

        public Vector3 getAmbientColor()
        {
            return this.ambientColor;
        }

        public Vector3 getDiffuseColor()
        {
            return this.diffuseColor;
        }

        public Vector3 getSpecularColor()
        {
            return this.specularColor;
        }

        public float getShininess()
        {
            return this.shininess;
        }

        public int getProgramHandle()
        {
            return this.programHandle;
        }

        /// <summary>
        /// When green and blue are both exactly zero, red is copied to all three channels, so
        /// (0.5,0,0) gives (0.5,0.5,0.5). Otherwise RGB is copied and alpha is dropped.
        /// </summary>
        public static Vector3 toColorVector(Color4D input)
        {
            if (input.G == 0 && input.B == 0)
            {
                return new Vector3(input.R, input.R, input.R);
            }
            else
            {
                return new Vector3(input.R, input.G, input.B);
            }
        }

        #region Disposable
        /// <summary>
        /// Deletes the textures, the vertex array, the vertex buffer and the face buffer, and only
        /// when called with disposing true.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            // Reached with true only through the public Dispose.
            if (disposing)
            {
                foreach (var item in textureHandles)
                {
                    GL.DeleteTexture(item);
                }

                GL.DeleteVertexArray(vertexArrayHandle);
                GL.DeleteBuffer(vertexBufferHandle);
                GL.DeleteBuffer(faceBufferHandle);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
