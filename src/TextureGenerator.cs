/*
 * Wraps the OpenGL calls that create textures, depth renderbuffers and framebuffers for GPU-side
 * data. 3D RGB float textures hold voxel fields and can be refilled later. Square 2D float
 * textures and a depth renderbuffer of the same width are made first, then passed by id to one of
 * the framebuffer builders, which attach them as colour outputs. Each method unbinds the texture
 * or framebuffer target it used before returning, except the renderbuffer method, which leaves its
 * renderbuffer bound. A current GL context is needed on the calling thread.
 */
using System;

using OpenTK.Graphics.OpenGL;

namespace GpuBoids
{
    class TextureGenerator
    {
        public TextureGenerator()
        {
        }

        /// <summary>
        /// Each voxel holds three floats, so voxels needs width*height*depth*3 values, e.g.
        /// 32*32*32 gives 98304; linear filtering interpolates vectors between voxels, and mirrored
        /// repeat reflects lookups outside 0..1 on S and T.
        /// </summary>
        public int gen3dTexture(int width, int height, int depth, float[] voxels)
        {
            int texture = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture3D, texture);
            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.MirroredRepeat);
            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.MirroredRepeat);
            GL.TexImage3D(TextureTarget.Texture3D, 0, PixelInternalFormat.Rgb32f, width, height, depth, 0, PixelFormat.Rgb, PixelType.Float, voxels);
            // Unbinding keeps later texture calls from changing this texture by accident.
            GL.BindTexture(TextureTarget.Texture3D, 0);

            return texture;
        }

        /// <summary>
        /// Re-specifies the whole level 0 storage instead of updating a sub-region, so the size may
        /// differ from the previous call.
        /// </summary>
        public void update3dTexture(int texId, int width, int height, int depth, float[] voxels)
        {
            GL.BindTexture(TextureTarget.Texture3D, texId);
            GL.TexImage3D(TextureTarget.Texture3D, 0, PixelInternalFormat.Rgb32f, width, height, depth, 0, PixelFormat.Rgb, PixelType.Float, voxels);
            GL.BindTexture(TextureTarget.Texture3D, 0);
        }

        /// <summary>
        /// Creates a texwidth×texwidth RGBA 32-bit float texture with no initial data, for use as a
        /// render target; nearest filtering and edge clamping make each read return one exact
        /// texel, which matters when texels store data rather than colour.
        /// </summary>
        public int genTextureForFBO(int texwidth)
        {
            int texid = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, texid);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            // Mipmap generation is off because only level 0 is allocated.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.GenerateMipmap, 0);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba32f, texwidth, texwidth, 0, PixelFormat.Rgba, PixelType.Float, IntPtr.Zero);
            GL.BindTexture(TextureTarget.Texture2D, 0);

            return texid;
        }

        /// <summary>
        /// Sized as a square of texwidth to match the colour textures built by the other methods.
        /// </summary>
        public int genDepthRenderBufferForFBO(int texwidth)
        {
            int depthbuffid = GL.GenRenderbuffer();
            GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, depthbuffid);
            GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer,  RenderbufferStorage.DepthComponent24, texwidth, texwidth);

            return depthbuffid;
        }

        /// <summary>
        /// Same as genTextureForFBO but with one red float channel per texel, a quarter of the
        /// memory.
        /// </summary>
        public int genFloatTextureForFBO(int texwidth)
        {
            int texid = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, texid);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.GenerateMipmap, 0);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.R32f, texwidth, texwidth, 0, PixelFormat.Red, PixelType.Float, IntPtr.Zero);
            GL.BindTexture(TextureTarget.Texture2D, 0);

            return texid;
        }

        /// <summary>
        /// Attaches position as output 0 and velocity as output 1, so a fragment shader's first and
        /// second outputs write them in that order.
        /// </summary>
        public int genFBOWithTexture(int posTexId, int velTexId, int depthBufId)
        {
            int fbo = GL.GenFramebuffer();
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
            GL.FramebufferTexture(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, posTexId, 0);
            GL.FramebufferTexture(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment1, velTexId, 0);

            GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment,  RenderbufferTarget.Renderbuffer, depthBufId);

            DrawBuffersEnum[] buffers = new DrawBuffersEnum[]{
                 DrawBuffersEnum.ColorAttachment0,
                 DrawBuffersEnum.ColorAttachment1
            };
            // Without this call only attachment 0 would receive fragment output.
            GL.DrawBuffers(buffers.Length, buffers);
            // An incomplete framebuffer only prints a message; the id is still returned.
            if (GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer) != FramebufferErrorCode.FramebufferComplete)
            {
                System.Console.WriteLine("Error creating pos vel fbo!");
            }
            // Binding 0 returns drawing to the default framebuffer.
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);

            return fbo;
        }

        /// <summary>
        /// Binds count to attachment 0, velocity to attachment 1 and position to attachment 2; a
        /// shader writing three outputs maps them in that order.
        /// </summary>
        public int genNearestNeighbourFBOWithTextures(int countTexId, int velTexId, int posTexId, int depthBufId)
        {
            int fbo = GL.GenFramebuffer();
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
            GL.FramebufferTexture(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, countTexId, 0);
            GL.FramebufferTexture(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment1, velTexId, 0);
            GL.FramebufferTexture(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment2, posTexId, 0);

            GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, RenderbufferTarget.Renderbuffer, depthBufId);

            DrawBuffersEnum[] buffers = new DrawBuffersEnum[]{
                 DrawBuffersEnum.ColorAttachment0,
                 DrawBuffersEnum.ColorAttachment1,
                 DrawBuffersEnum.ColorAttachment2
            };
            GL.DrawBuffers(buffers.Length, buffers);
            if (GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer) != FramebufferErrorCode.FramebufferComplete)
            {
                System.Console.WriteLine("Error creating nearest neighbour fbo!");
            }
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);

            return fbo;
        }

        /// <summary>
        /// Attaches one colour texture plus depth; no DrawBuffers call is made, so the
        /// framebuffer's default draw buffer, attachment 0, is used.
        /// </summary>
        public int genLightVolWithTextures(int countTexId, int depthBufId)
        {
            int fbo = GL.GenFramebuffer();
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
            GL.FramebufferTexture(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, countTexId, 0);
            GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, RenderbufferTarget.Renderbuffer, depthBufId);
            
            if (GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer) != FramebufferErrorCode.FramebufferComplete)
            {
                System.Console.WriteLine("Error creating pos vel fbo!");
            }
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);

            return fbo;
        }
    }
}
