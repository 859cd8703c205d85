/*
 * Owns a depth-only framebuffer whose depth attachment is a whole cube map of six
 * shadowMapWidth-square faces, plus a vertex, geometry and fragment shader program for filling it.
 * DrawDepthMap uploads one light-space matrix per face, together with the object's model matrix,
 * the light position and the far plane, and then draws the object. The cube map is attached as a
 * layered attachment, so which face a triangle lands on is set by the layer the geometry shader
 * writes. DrawDepthMap binds neither the framebuffer nor a viewport: the caller binds
 * getCubeMapFBO and sizes the viewport to getShadowMapWidth before calling it for each object.
 */
using System;
using OpenTK;
using OpenTK.Graphics.OpenGL4;

namespace GpuBoids
{
    /// <summary>
    /// Renders the distance from a point light into a square depth cube map, one layer per cube
    /// face, for the point-light shadows that PolygonSystem.Draw reads as depthMap.
    /// </summary>
    public sealed class DepthCubemapRenderer : IDisposable
    {
        private readonly int shadowMapWidth;
        private readonly int depthCubeMap;
        private readonly int cubeMapFBO;
        private readonly ShaderProgram depthShaderProgram;

        // Looking direction and up vector of each cube face, in the order +X, -X, +Y, -Y, +Z, -Z.
        private static readonly Vector3[] faceDirections = {
            Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ
        };
        /// <summary>
        /// These up vectors follow OpenGL's cube map face layout. Any other choice would store a
        /// face rotated or mirrored relative to where a lookup by direction reads it.
        /// </summary>
        private static readonly Vector3[] faceUps = {
            -Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ, -Vector3.UnitY, -Vector3.UnitY
        };

        public DepthCubemapRenderer(int shadowMapWidth)
        {
            this.shadowMapWidth = shadowMapWidth;

            depthCubeMap = GL.GenTexture();
            GL.BindTexture(TextureTarget.TextureCubeMap, depthCubeMap);
            for (int i = 0; i < faceDirections.Length; i++)
            {
                // TextureCubeMapPositiveX + i depends on the face enums running +X, -X, +Y, -Y,
                // +Z, -Z, the same order as faceDirections. IntPtr.Zero allocates storage without
                // uploading any data.
                GL.TexImage2D(TextureTarget.TextureCubeMapPositiveX + i, 0, PixelInternalFormat.DepthComponent32f,
                    shadowMapWidth, shadowMapWidth, 0, PixelFormat.DepthComponent, PixelType.Float, IntPtr.Zero);
            }
            // Nearest filtering with no compare mode, so the shader reads stored depth values
            // unblended.
            GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
            GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
            // Clamping on all three axes keeps lookups near a face edge from wrapping to the far
            // side of that face.
            GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureWrapR, (int)TextureWrapMode.ClampToEdge);
            GL.BindTexture(TextureTarget.TextureCubeMap, 0);

            // Depth only: the whole cube map is the depth attachment, and no colour is drawn or read.
            cubeMapFBO = GL.GenFramebuffer();
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, cubeMapFBO);
            // FramebufferTexture, not FramebufferTexture2D, attaches all six faces at once as
            // layers.
            GL.FramebufferTexture(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, depthCubeMap, 0);
            GL.DrawBuffer(DrawBufferMode.None);
            GL.ReadBuffer(ReadBufferMode.None);
            // An incomplete framebuffer is only reported on the console, and construction carries
            // on.
            if (GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer) != FramebufferErrorCode.FramebufferComplete)
            {
                System.Console.WriteLine("Error creating depth cube map fbo!");
            }
            // Unbinds the framebuffer so that later drawing goes to the window.
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);

            depthShaderProgram = new ShaderProgram();
            depthShaderProgram.attachShader(ShaderType.VertexShader, "PolygonSystem/Shader/Depth.vert");
            depthShaderProgram.attachShader(ShaderType.GeometryShader, "PolygonSystem/Shader/Depth.geom");
            depthShaderProgram.attachShader(ShaderType.FragmentShader, "PolygonSystem/Shader/Depth.frag");
            depthShaderProgram.link();
        }

        public int getShadowMapWidth()
        {
            return shadowMapWidth;
        }

        public int getCubeMapFBO()
        {
            return cubeMapFBO;
        }

        public int getDepthCubeMap()
        {
            return depthCubeMap;
        }

        /// <summary>
        /// Draws the object into all six faces of the bound cube map framebuffer.
        /// </summary>
        public void DrawDepthMap(PolygonObject polygonObject, Vector3 lightPos, float near, float far)
        {
            int program = depthShaderProgram.getProgramHandle();
            GL.UseProgram(program);

            // A 90 degree field of view with an aspect ratio of 1 gives each face a frustum
            // covering exactly one sixth of the directions around the light.
            Matrix4 projection = Matrix4.CreatePerspectiveFieldOfView((float)Math.PI / 2.0f, 1.0f, near, far);
            int shadowMatricesLoc = GL.GetUniformLocation(program, "shadowMatrices");
            for (int i = 0; i < faceDirections.Length; i++)
            {
                // OpenTK multiplies row vectors, so the view comes before the projection.
                Matrix4 shadowMatrix = Matrix4.LookAt(lightPos, lightPos + faceDirections[i], faceUps[i]) * projection;
                // Elements of a uniform array have consecutive locations, so shadowMatricesLoc + i
                // addresses shadowMatrices[i].
                GL.UniformMatrix4(shadowMatricesLoc + i, false, ref shadowMatrix);
            }

            Matrix4 modelMatrix = polygonObject.getModelMatrix();
            GL.UniformMatrix4(GL.GetUniformLocation(program, "modelMatrix"), false, ref modelMatrix);
            GL.Uniform3(GL.GetUniformLocation(program, "lightPos"), lightPos);
            GL.Uniform1(GL.GetUniformLocation(program, "far_plane"), far);

            // The object's vertex array has to be bound before its Draw call issues the draw.
            polygonObject.BindVertexArray();
            polygonObject.Draw();
        }

        public void Dispose()
        {
            // These deletes need the GL context that created the objects to still be current.
            depthShaderProgram.Dispose();
            GL.DeleteFramebuffer(cubeMapFBO);
            GL.DeleteTexture(depthCubeMap);
        }
    }
}
