using System;
using System.Collections.Generic;
using OpenTK;
using OpenTK.Graphics.OpenGL4;

namespace GpuBoids
{
    /// <summary>
    /// Owns the room, the ceiling light and one sphere per entry of spherePositions, and draws them
    /// with two shader programs. setup() must run, with a GL context current, before Draw,
    /// DrawDepthMap or Dispose, because those use the objects and programs it creates.
    /// </summary>
    public sealed class PolygonSystem : IDisposable
    {
        private PolygonObject room = null;
        private PolygonObject ceil_light = null;
        private ShaderProgram textureShaderProgram = null;
        private ShaderProgram fftShaderProgram = null;
        /// <summary>
        /// Filled by setup() in the same order as spherePositions, so the sphere at list index k
        /// reads fft[k] in Draw.
        /// </summary>
        private readonly List<PolygonObject> sphereObjects = new List<PolygonObject>();

        /// <summary>
        /// These three light intensities are sent unchanged to every object's program by
        /// bindCommonUniforms.
        /// </summary>
        private Vector3 lightAmbientIntensity = new Vector3(0.1f, 0.1f, 0.1f);// La
        private Vector3 lightDiffuseIntensity = new Vector3(0.5f, 0.5f, 0.5f);// Ld
        private Vector3 lightSpecularIntensity = new Vector3(0.5f, 0.5f, 0.5f);// Ls

        // Initial sphere positions; the first twelve are recomputed in the constructor
        public Vector3[] spherePositions = {
            new Vector3(0.449f,  0.6f,  0.000f),
            new Vector3(0.388f,  0.752f, -0.224f),
            new Vector3(0.2242f, 0.6f,   -0.388f),
            new Vector3(-0.196f, 0.448f,  -0.448f),
            new Vector3(-0.224f, 0.6f,  -0.388f),
            new Vector3(-0.388f, 0.752f, -0.224f),
            new Vector3(0.4485f,  0.6f,  0.000f),
            new Vector3(-0.388f, 0.448f,  -0.224f),
            new Vector3(-0.224f, 0.6f,  -0.388f),
            new Vector3(0.000f, 0.752f, -0.448f),
            new Vector3(0.224f, 0.6f, -0.388f),
            new Vector3(0.388f, 0.448f,  -0.224f),
            new Vector3(0f, 0.500f, 0.000f) // Center element
        };

        /// <summary>
        /// One scale per sphere position, passed where the room and ceiling get 1.0f. The
        /// constructor sets entries 0–11 to 0.07 and the centre entry to 0.1.
        /// </summary>
        public float[] sphereRadii = new float[13];

        /// <summary>
        /// Places the first twelve spheres on a wavy ring of radius 0.65 * 0.69 = 0.4485. For
        /// example, at i = 1 the angle is π/6, giving (0.563, -0.2, 0.325); after scaling and
        /// lifting this becomes about (0.388, 0.448, 0.224).
        /// </summary>
        public PolygonSystem()
        {
            for (int i = 0; i < 12; i++)
            {
                float angle = i / 12.0f * 2.0f * (float)Math.PI;
                float z = (float)Math.Sin(angle) * 0.65f;
                float x = (float)Math.Cos(angle) * 0.65f;
                // sin(3·angle) makes the height rise and fall three times around the ring, within
                // ±0.2 before scaling.
                float y = -0.2f * (float)Math.Sin(angle * 3);

                Vector3 pos = new Vector3(x, y, z);
                // Scales the whole point, stretches the height by 1.1 and lifts it to centre on
                // 0.6. Final heights therefore span 0.6 ± 0.152, that is 0.448 to 0.752.
                pos *= 0.69f;
                pos.Y *= 1.1f;
                pos.Y += 0.6f;

                spherePositions[i] = pos;
                sphereRadii[i] = 0.07f;
            }
            // Index 12 keeps its declared centre position (0, 0.5, 0) and gets a larger radius.
            sphereRadii[12] = 0.1f;
        }

        /// <summary>
        /// Links both programs before building any object, since each object takes a program
        /// handle. The room and ceiling use the texture program, and the spheres use the fft
        /// program.
        /// </summary>
        public void setup()
        {
            textureShaderProgram = new ShaderProgram();
            textureShaderProgram.attachShader(ShaderType.VertexShader, "PolygonSystem/Shader/Polygon.vert");
            textureShaderProgram.attachShader(ShaderType.FragmentShader, "PolygonSystem/Shader/Polygon.frag");
            textureShaderProgram.link();

            fftShaderProgram = new ShaderProgram();
            fftShaderProgram.attachShader(ShaderType.VertexShader, "PolygonSystem/Shader/FFTShader.vert");
            fftShaderProgram.attachShader(ShaderType.FragmentShader, "PolygonSystem/Shader/FFTShader.frag");
            fftShaderProgram.link();

            string[] lightmappedTexturePaths = {
            "PolygonSystem/resources/room_scene/lm0.tif",
            "PolygonSystem/resources/room_scene/lm1.tif",
            "PolygonSystem/resources/room_scene/lm2.tif",
            "PolygonSystem/resources/room_scene/lm3.tif",
            "PolygonSystem/resources/room_scene/lm_ambient.tif"
        };
            // Also reused as the texture list for every sphere.
            string[] ceilTexture = {
            "PolygonSystem/resources/room_scene/white.jpg"
        };

            room = new ObjFilePolygonObject(
                textureShaderProgram.getProgramHandle(),
                "PolygonSystem/resources/room_scene/room.obj",
                new Vector3(0.0f, 0.0f, 0.0f),
                1.0f,
                lightmappedTexturePaths
            );

            ceil_light = new ObjFilePolygonObject(
                textureShaderProgram.getProgramHandle(),
                "PolygonSystem/resources/room_scene/ceil.obj",
                new Vector3(0.0f, 0.0f, 0.0f),
                1.0f,
                ceilTexture
            );

            // Loads sphere.obj once per position, 13 times in total.
            for (int i = 0; i < spherePositions.Length; i++)
            {
                sphereObjects.Add(new ObjFilePolygonObject(
                    fftShaderProgram.getProgramHandle(),
                    "PolygonSystem/resources/room_scene/sphere.obj",
                    spherePositions[i],
                    sphereRadii[i],
                    ceilTexture
                ));
            }

            GL.Enable(EnableCap.DepthTest);
        }

        /// <summary>
        /// Draws the room, then the ceiling, then each sphere. The fft array needs at least one
        /// entry per sphere whenever the sphere program declares "fft", or the indexing below
        /// throws.
        /// </summary>
        public void Draw(GameWindow window, Matrix4 projectionMatrix, Matrix4 viewMatrix, Vector3 cameraPos, Vector3 lightPos, double[] fft, int depthMap, float farPlane)
        {
            // For each object, bind transform and shading uniforms
            bindCommonUniforms(room, viewMatrix, projectionMatrix, cameraPos, lightPos);
            // Yields -1 if the program has no active "depthMap" uniform, in which case no cube map
            // is bound.
            int depthMapLoc = GL.GetUniformLocation(room.getProgramHandle(), "depthMap");
            if (depthMapLoc >= 0)
            {
                // Sets the sampler to unit 1 and binds the cube map on Texture1 so the two match.
                GL.Uniform1(depthMapLoc, 1);
                GL.ActiveTexture(TextureUnit.Texture1);
                GL.BindTexture(TextureTarget.TextureCubeMap, depthMap);
            }
            
            var fftLocation = GL.GetUniformLocation(room.getProgramHandle(), "fft");
            for (int i = 0; i < fft.Length; i++)
            {
                // Writes element i at fftLocation + i, relying on the array's elements having
                // consecutive locations.
                GL.Uniform1(fftLocation + i, (float)fft[i]);
            }

            GL.Uniform1(GL.GetUniformLocation(room.getProgramHandle(), "far_plane"), farPlane);

            room.Draw();
            
            // The ceiling shares the room's program, so fftLocation is still valid for it. The
            // depthMap and far_plane values set above also persist in that program.
            bindCommonUniforms(ceil_light, viewMatrix, projectionMatrix, cameraPos, lightPos);

            // Overwrites every fft element with 1.0 for the ceiling. The room has already been
            // drawn with the real values.
            for (int i = 0; i < fft.Length; i++)
            {
                GL.Uniform1(fftLocation + i, 1.0f);
            }

            ceil_light.Draw();

            // Advances only when the sphere program has an "fft" uniform, so sphere k receives
            // fft[k]; the centre sphere, for example, gets fft[12].
            int sphereCount = 0;
            foreach (var sphere in sphereObjects)
            {
                bindCommonUniforms(sphere, viewMatrix, projectionMatrix, cameraPos, lightPos);

                depthMapLoc = GL.GetUniformLocation(sphere.getProgramHandle(), "depthMap");
                if (depthMapLoc >= 0)
                {
                    GL.Uniform1(depthMapLoc, 1);
                    GL.ActiveTexture(TextureUnit.Texture1);
                    GL.BindTexture(TextureTarget.TextureCubeMap, depthMap);
                }

                GL.Uniform1(GL.GetUniformLocation(sphere.getProgramHandle(), "far_plane"), farPlane);

                var sphereFftLocation = GL.GetUniformLocation(sphere.getProgramHandle(), "fft");
                if (sphereFftLocation != -1)
                {
                    GL.Uniform1(sphereFftLocation, (float)fft[sphereCount++]);
                }

                sphere.Draw();
            }

            // Unbind the depth map texture after drawing
            if (depthMapLoc >= 0)
            {
                // The check above uses the location from the last sphere's lookup, or the room's
                // lookup if the list is empty.
                GL.ActiveTexture(TextureUnit.Texture1);
                GL.BindTexture(TextureTarget.TextureCubeMap, 0);
            }
        }

        /// <summary>
        /// Renders the room and spheres, but not the ceiling, into the light's cube depth map. The
        /// viewport is left at the shadow-map size, so the caller must restore it before Draw.
        /// </summary>
        public void DrawDepthMap(GameWindow window, DepthCubemapRenderer depthCubeRenderer, Vector3 lightPos, float near, float far)
        {
            // Shadow map viewport and framebuffer
            int shadowMapWidth = depthCubeRenderer.getShadowMapWidth();
            // The width is used for both dimensions, giving a square viewport.
            GL.Viewport(0, 0, shadowMapWidth, shadowMapWidth);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, depthCubeRenderer.getCubeMapFBO());
            GL.Clear(ClearBufferMask.DepthBufferBit);

            // Render scene from the light's view
            depthCubeRenderer.DrawDepthMap(room, lightPos, near, far);
            foreach (var sphere in sphereObjects)
            {
                depthCubeRenderer.DrawDepthMap(sphere, lightPos, near, far);
            }

            // Returns to the default framebuffer so later drawing goes to the window.
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        }

        private void bindCommonUniforms(PolygonObject o, Matrix4 viewMatrix,
            Matrix4 projectionMatrix, Vector3 cameraPos, Vector3 lightPos)
        {
            // Bind() runs before any uniform is written, because the GL.Uniform calls target
            // whichever program is current.
            o.Bind();

            Matrix4 modelMatrix = o.getModelMatrix();
            // OpenTK multiplies row vectors, so model, then view, then projection is the order
            // that transforms a vertex.
            Matrix4 modelViewProjection = modelMatrix * viewMatrix * projectionMatrix;

            int programHandle = o.getProgramHandle();

            // A name the program lacks gives location -1, which GL ignores. This lets both
            // programs receive the same full set without error.
            GL.UniformMatrix4(GL.GetUniformLocation(programHandle, "modelViewProjectionMatrix"), false, ref modelViewProjection);
            GL.UniformMatrix4(GL.GetUniformLocation(programHandle, "modelMatrix"), false, ref modelMatrix);
            GL.Uniform3(GL.GetUniformLocation(programHandle, "lightPos"), lightPos);
            GL.Uniform3(GL.GetUniformLocation(programHandle, "cameraPos"), cameraPos);
            GL.Uniform3(GL.GetUniformLocation(programHandle, "lightAmbientIntensity"), lightAmbientIntensity);
            GL.Uniform3(GL.GetUniformLocation(programHandle, "lightDiffuseIntensity"), lightDiffuseIntensity);
            GL.Uniform3(GL.GetUniformLocation(programHandle, "lightSpecularIntensity"), lightSpecularIntensity);
            GL.Uniform3(GL.GetUniformLocation(programHandle, "materialAmbientReflectance"), o.getAmbientColor());
            GL.Uniform3(GL.GetUniformLocation(programHandle, "materialDiffuseReflectance"), o.getDiffuseColor());
            GL.Uniform3(GL.GetUniformLocation(programHandle, "materialSpecularReflectance"), o.getSpecularColor());
            GL.Uniform1(GL.GetUniformLocation(programHandle, "materialShininess"), o.getShininess());
        }

        /// <summary>
        /// Frees what setup() created: the spheres, the room, the ceiling light and both shader
        /// programs.
        /// </summary>
        public void Dispose()
        {
            foreach (var sphere in sphereObjects)
            {
                sphere.Dispose();
            }
            room.Dispose();
            ceil_light.Dispose();
            // The programs are freed after the objects that were built with their handles.
            textureShaderProgram.Dispose();
            fftShaderProgram.Dispose();
        }
    }
}
