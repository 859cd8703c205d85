/*
 * Wraps one GL program. attachShader compiles a shader from a source file and stores it under its
 * stage, and link attaches every stored shader, links, logs the info log, then detaches and
 * deletes the shader objects. All shaders must be attached before link is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OpenTK.Graphics.OpenGL4;

namespace GpuBoids
{
    public class ShaderProgram : IDisposable
    {
        readonly int programHandle;
        readonly Dictionary<ShaderType, int> shaders = new Dictionary<ShaderType, int>();

        public ShaderProgram()
        {
            programHandle = GL.CreateProgram();
        }

        public int getProgramHandle()
        {
            return programHandle;
        }

        public void link()
        {
            foreach (var entry in shaders)
            {
                GL.AttachShader(programHandle, entry.Value);
            }

            GL.LinkProgram(programHandle);
            var info = GL.GetProgramInfoLog(programHandle);

            // Compile and link problems only go to debug output and are never thrown.
            if (!string.IsNullOrWhiteSpace(info))
                System.Diagnostics.Debug.WriteLine($"GL.LinkProgram had info log:\n{info}");

            foreach (var entry in shaders)
            {
                GL.DetachShader(programHandle, entry.Value);
                // The linked program keeps the compiled code, so the shader objects are no longer
                // needed after linking.
                GL.DeleteShader(entry.Value);
            }
        }

        public void attachShader(ShaderType type, string path)
        {
            var shaderid = GL.CreateShader(type);

            string sourcecode = File.ReadAllText(path);
          
            GL.ShaderSource(shaderid, sourcecode);
            GL.CompileShader(shaderid);
           
            var info = GL.GetShaderInfoLog(shaderid);
            
            if (!string.IsNullOrWhiteSpace(info))
                System.Diagnostics.Debug.WriteLine($"GL.CompileShader for {type} had info log:\n{info}");

            // Dictionary.Add throws if the same stage is attached twice, so each stage holds one
            // shader.
            shaders.Add(type, shaderid);
        }
     
        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                GL.DeleteProgram(programHandle);
            }
        }
        #endregion
    }
}
