/*
 * Runs a particle simulation on the GPU, keeping each particle's position and velocity in textures
 * and updating them by drawing one point per particle into framebuffers. Setup must run first: it
 * builds two position/velocity framebuffers (A and B), a nearest-neighbour framebuffer, a
 * light-volume framebuffer and a 3D velocity-field texture, then compiles five shader programs
 * from files. Each frame, ApplyForces first accumulates particles into the nearest-neighbour
 * textures, then runs the physics program into the target pair while reading the other pair as the
 * previous step. Draw renders the particles to the screen and then flips isTargetFBO_A, the one
 * piece of state that decides, for every pass, which pair is written and which is read.
 */
using System;

using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;

using System.IO;

namespace GpuBoids {
    class ParticleSystem {

        int nParticles;
        /// <summary>
        /// Side of the square texture that holds one texel per particle, computed as
        /// ceil(sqrt(nParticles)); for 1000 particles it is 32, so 1024 texels exist and 24 are
        /// spare.
        /// </summary>
        int texwidth;

        /// <summary>
        /// 729 squared and 81 cubed are both 531441, so this texture has exactly as many texels as
        /// a cube 81 cells wide has cells; both numbers are passed to the shaders as
        /// texWidth/nnTexWidth and cubeRes.
        /// </summary>
        int nnTexWidth = 729;
        int nnCubeWidth = 81;
        int lightVolTexWidth = 512;

        /// <summary>
        /// The A and B sets are a ping-pong pair: in each step one set is the render target and the
        /// other is sampled as the previous state.
        /// </summary>
        int posTexID_A;
        int velTexID_A;
        int posVelFboID_A;

        int posTexID_B;
        int velTexID_B;
        int posVelFboID_B;

        /// <summary>
        /// Nearest-neighbour outputs, filled by drawNearestNeighbourOffScreen and sampled by the
        /// physics and on-screen programs.
        /// </summary>
        int nnVelTexID;
        int nnPosTexID;
        int nnCountTexID;
        int nnFboID;

        int lightVolTexID;
        int lightFboID;


        /// <summary>
        /// Four corners of clip space at z = 0; drawn as a triangle strip with indices 0,1,2,3,
        /// they cover the whole viewport.
        /// </summary>
        float[] debugPointPositions = new float[]{
            1.0f, 1.0f, 0.0f,
            -1.0f, 1.0f, 0.0f,
            1.0f, -1.0f, 0.0f,
            -1.0f, -1.0f, 0.0f};

        int[] debugTriangleStripVertInds = new int[]{
            0,1,2,3 };

        int debugPosVboId;
        int debugIndVboId;
        int physShaderProgram;
        int nnShaderProgram;
        int lightVolShaderProgram;
        int drawShaderProgram;
        int debugShaderProgram;

        TextureGenerator texGen;

        VectorField vecField;
        int velFieldTexture;

        /// <summary>
        /// When true, the physics pass writes FBO A and every pass samples the B textures; when
        /// false the roles swap.
        /// </summary>
        bool isTargetFBO_A = true;

        /// <summary>
        /// Uploaded element by element into the shader's walls array on every physics step.
        /// </summary>
        float[] wallPositions = new float[]{ -2.0f, 2.0f, 0.0f, 1.0f, -2.0f, 2.0f };
        /// <summary>
        /// Sent to the physics shader unchanged, and also used in milliseconds in
        /// bindPhysicsUniforms to decide when the velocity field switches back to frame 0.
        /// </summary>
        float simStartTime = 1.0f;

        /// <summary>
        /// Only computes sizes and creates the texture helper; all GL objects are created later in
        /// Setup.
        /// </summary>
        public ParticleSystem(int nparticles) {

            nParticles = nparticles;
            texwidth = (int)Math.Ceiling( Math.Sqrt(nParticles));

            texGen = new TextureGenerator();
        }

        /// <summary>
        /// Framebuffers and textures are made before the shaders are compiled; setupShader throws
        /// on a link failure and File.ReadAllText throws on a missing file, so either aborts Setup.
        /// The return value is always false.
        /// </summary>
        public bool Setup(){

            //Generate Textures and FBO
            genPosVelFBOs();
            genNearestNeighbourFBO();
            genLightVolFBO();
            genVelFieldTexture();

            //Compile shaders
            setupPhysicsShader();
            setupNNShader();
            setupLightVolShader();
            setupDrawingShader();
            setupDebugShader();
            // Reads and clears the GL error flag; the result is discarded.
            GL.GetError();


            setupDebugVBOs();
            GL.GetError();
            return false;
        }

        /// <summary>
        /// Loads 50 voxel frames and fills the 3D texture with frame 0; bindPhysicsUniforms
        /// overwrites the texture with the current frame on every physics step.
        /// </summary>
        void genVelFieldTexture(){

            vecField = new VectorField();
            vecField.LoadFramesFromFolder("ParticleSystem/explosion_voxels", 50);
            velFieldTexture = texGen.gen3dTexture(vecField.getWidth(), vecField.getHeight(), vecField.getDepth(), vecField.getVoxelDataForFrame(0));
        }

        /// <summary>
        /// The neighbour pass has to come before the physics pass, because the physics shader
        /// samples the neighbour textures it produces. Both passes read the previous-state pair
        /// chosen by isTargetFBO_A. Depth testing is off so that every point reaches its texel, and
        /// it is turned back on for the on-screen draw. Always returns false.
        /// </summary>
        public bool ApplyForces(double time, double timeDelta, Vector3[] spherePositions, float[] sphereRadii){

            GL.Disable(EnableCap.DepthTest);

            bindNearestNeighbourUniforms();
            drawNearestNeighbourOffScreen();

            bindPhysicsUniforms(time, timeDelta, spherePositions, sphereRadii);
            drawPosVelOffScreen();

            GL.Enable(EnableCap.DepthTest);
            return false;
        }

        /// <summary>
        /// Call after ApplyForces in each frame: the flip at the end makes the pair just written by
        /// the physics pass the source for the next frame's passes. The on-screen draw itself
        /// samples the same pair that the physics pass read.
        /// </summary>
        public bool Draw(GameWindow window, Matrix4 mvp){

            bindStuffForOnscreenDraw(mvp);
            drawOnScreen(window);
            isTargetFBO_A = !isTargetFBO_A;

            return false;
        }

        /// <summary>
        /// Both pairs use texwidth, so the physics viewport maps one point onto one texel in either
        /// pair.
        /// </summary>
        void genPosVelFBOs(){

            //Generate texture handles for two FBOs, which will
            //  each contain position + velocity for every particle
            posTexID_A = texGen.genTextureForFBO(texwidth);
            velTexID_A = texGen.genTextureForFBO(texwidth);
            int depthRBID_A = texGen.genDepthRenderBufferForFBO(texwidth);
            posVelFboID_A = texGen.genFBOWithTexture(posTexID_A, velTexID_A, depthRBID_A);


            posTexID_B = texGen.genTextureForFBO(texwidth);
            velTexID_B = texGen.genTextureForFBO(texwidth);
            int depthRBID_B = texGen.genDepthRenderBufferForFBO(texwidth);
            posVelFboID_B = texGen.genFBOWithTexture(posTexID_B, velTexID_B, depthRBID_B);
        }

        void genNearestNeighbourFBO(){

            // The count texture comes from the float variant of the generator; velocity and
            // position use the same generator as the particle textures.
            nnCountTexID = texGen.genFloatTextureForFBO(nnTexWidth);
            nnVelTexID = texGen.genTextureForFBO(nnTexWidth);
            nnPosTexID = texGen.genTextureForFBO(nnTexWidth);

            int nnDepthRBId = texGen.genDepthRenderBufferForFBO(nnTexWidth);
            nnFboID = texGen.genNearestNeighbourFBOWithTextures(nnCountTexID, nnVelTexID, nnPosTexID, nnDepthRBId);

        }

        void genLightVolFBO(){

            lightVolTexID = texGen.genFloatTextureForFBO(nnTexWidth);

            int lightVolDepthRBId = texGen.genDepthRenderBufferForFBO(nnTexWidth);
            lightFboID = texGen.genLightVolWithTextures(nnCountTexID, lightVolDepthRBId);

        }

        /// <summary>
        /// Builds a program from ParticleSystem/Shader/&lt;baseName&gt;.vert and .frag. The text of
        /// CommonShaderFuncs.glsl is pasted wherever a source contains the include marker; a source
        /// without the marker is compiled unchanged. The shader objects are detached and deleted
        /// once linking is done, because the program needs only the link result. On a failed link
        /// the program is deleted before the throw, so no handle is returned.
        /// </summary>
        int setupShader(string baseName) {

            //Import some common utility functions for the vertex shader
            string commonFunctions = File.ReadAllText( "ParticleSystem/Shader/CommonShaderFuncs.glsl");

            string vertShaderSource = File.ReadAllText( "ParticleSystem/Shader/" + baseName + ".vert");
            string fragShaderSource = File.ReadAllText( "ParticleSystem/Shader/" + baseName + ".frag");

            vertShaderSource = vertShaderSource.Replace("##includeCommonVertFunctions##", commonFunctions);
            fragShaderSource = fragShaderSource.Replace("##includeCommonVertFunctions##", commonFunctions);

            //Compile shaders
            int vertShader = GL.CreateShader (ShaderType.VertexShader);
            int fragShader = GL.CreateShader (ShaderType.FragmentShader);
            GL.ShaderSource (vertShader, vertShaderSource);
            GL.ShaderSource (fragShader, fragShaderSource);
            GL.CompileShader (vertShader);
            // The compile logs are read but discarded. A failed compile also fails the link.
            GL.GetShaderInfoLog (vertShader);
            GL.CompileShader (fragShader);
            GL.GetShaderInfoLog (fragShader);

            //Link the program
            int shaderProgram = GL.CreateProgram ();
            GL.AttachShader (shaderProgram, vertShader);
            GL.AttachShader (shaderProgram, fragShader);
            GL.LinkProgram (shaderProgram);
            int linkStatus;
            GL.GetProgram (shaderProgram, GetProgramParameterName.LinkStatus, out linkStatus);
            GL.DetachShader (shaderProgram, vertShader);
            GL.DetachShader (shaderProgram, fragShader);
            GL.DeleteShader (vertShader);
            GL.DeleteShader (fragShader);

            // Only a failed link throws; warnings in the link log do not.
            if( linkStatus == 0){
                GL.DeleteProgram (shaderProgram);
                throw new System.Exception("Shader creation failed!");
            }


            return shaderProgram;

        }

        /// <summary>
        /// Each of these wrappers stores the program built from one base name in its own field.
        /// </summary>
        void setupNNShader() {
            nnShaderProgram = setupShader("NNGrid");
        }

        void setupLightVolShader() {
            lightVolShaderProgram = setupShader("LightVol");
        }

        void setupPhysicsShader() {
            physShaderProgram = setupShader("PosVelUpdate");
        }

        void setupDrawingShader() {
            drawShaderProgram = setupShader("Render");
        }

        void setupDebugShader() {
            debugShaderProgram = setupShader("DebugRender");
        }

        /// <summary>
        /// Uploads the quad corners and the strip indices to two static buffers. Both targets are
        /// unbound afterwards, so later buffer calls cannot change these buffers by accident.
        /// </summary>
        void setupDebugVBOs() {

            //Create vertex buffer object, and copy data to it
            debugPosVboId = GL.GenBuffer();
            GL.BindBuffer(BufferTarget.ArrayBuffer, debugPosVboId);
            // The size is in bytes: 4 bytes × 12 floats = 48; the index buffer below is 4 × 4 =
            // 16.
            GL.BufferData<float>(BufferTarget.ArrayBuffer,
                new IntPtr(sizeof(float) * debugPointPositions.Length), debugPointPositions, BufferUsageHint.StaticDraw);

            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);


            debugIndVboId = GL.GenBuffer();
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, debugIndVboId);
            GL.BufferData<int>( BufferTarget.ElementArrayBuffer,
                new IntPtr(sizeof(int) * debugTriangleStripVertInds.Length), debugTriangleStripVertInds, BufferUsageHint.StaticDraw);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, 0);

            GL.GetError();
        }

        /// <summary>
        /// Sets up the debug quad: attribute 0 reads three tightly packed floats per vertex (stride
        /// 0), and the previous-state particle textures go on units 0 and 1 with the neighbour
        /// velocity texture on unit 2. drawDebugStuff depends on the program and buffers this
        /// leaves bound.
        /// </summary>
        void bindDebugStuff(){

            //Bind vertex position info
            GL.BindBuffer(BufferTarget.ArrayBuffer, debugPosVboId);
            GL.EnableVertexAttribArray(0);
            GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 0, 0);

            //Bind indices
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, debugIndVboId);

            //Bind texture ids
            int tex1Uniform = GL.GetUniformLocation(debugShaderProgram, "ptex");
            int tex2Uniform = GL.GetUniformLocation(debugShaderProgram, "vtex");
            int nn1Uniform = GL.GetUniformLocation(debugShaderProgram, "nntex");

            // glUniform sets values on the program in use, so UseProgram must come before the
            // Uniform1 calls; looking up the locations earlier is fine.
            GL.UseProgram(debugShaderProgram);

            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, isTargetFBO_A ? posTexID_B : posTexID_A);
            GL.Uniform1(tex1Uniform, 0);

            GL.ActiveTexture(TextureUnit.Texture1);
            GL.BindTexture(TextureTarget.Texture2D, isTargetFBO_A ? velTexID_B : velTexID_A);
            GL.Uniform1(tex2Uniform, 1);

            //Nearest Neighbour texture
            GL.ActiveTexture(TextureUnit.Texture2);
            GL.BindTexture(TextureTarget.Texture2D, nnVelTexID);
            GL.Uniform1(nn1Uniform, 2);

            GL.GetError();
        }

        /// <summary>
        /// Draws to the default framebuffer (0) over the whole window. UnsignedInt matches the
        /// int[] used to fill the index buffer.
        /// </summary>
        void drawDebugStuff(GameWindow window){

            //Bind framebuffer
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);

            //Blank
            GL.ClearColor(new Color4(0.0f,0.0f,0.0f, 1.0f));
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            GL.Viewport(window.ClientRectangle);

            //Draw quad
            GL.DrawElements(PrimitiveType.TriangleStrip,
                debugTriangleStripVertInds.Length, DrawElementsType.UnsignedInt, 0);

            GL.GetError();
            GL.DisableVertexAttribArray(0);
            GL.UseProgram(0);
        }

        /// <summary>
        /// Draws every particle as a point into the 729×729 neighbour framebuffer with additive
        /// blending (One, One). Each fragment is added to what its texel already holds, so points
        /// landing on the same texel accumulate instead of overwriting. The clears set the RGB
        /// channels to zero first, so the sums start from zero each frame.
        /// </summary>
        void drawNearestNeighbourOffScreen() {

            GL.GetError();

            //Bind framebuffer
            GL.Enable(EnableCap.Blend);

            GL.BlendEquation(BlendEquationMode.FuncAdd);
            GL.BlendFunc(BlendingFactorSrc.One, BlendingFactorDest.One);

            GL.BindFramebuffer(FramebufferTarget.Framebuffer, nnFboID);

            //Blank
            GL.ClearColor(new Color4(0.0f,0.0f,0.0f, 1.0f));
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

            //Draw quad
            GL.Viewport(0, 0, nnTexWidth, nnTexWidth);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            GL.DrawArrays(PrimitiveType.Points, 0, nParticles);

            GL.Disable(EnableCap.Blend);

            GL.GetError();
        }

        /// <summary>
        /// One point per particle into the target pair of textures; the viewport of texwidth ×
        /// texwidth makes the point grid match the texel grid. ApplyForces turns blending off just
        /// before this, so each output replaces the texel.
        /// </summary>
        void drawPosVelOffScreen() {

            GL.GetError();

            //Draw to one of our textures with the physics simulation
            GL.BindFramebuffer(FramebufferTarget.Framebuffer,
                (isTargetFBO_A) ? posVelFboID_A : posVelFboID_B);

            GL.ClearColor(new Color4(0.0f,0.0f,0.0f, 1.0f));
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            GL.Viewport(0, 0, texwidth, texwidth);

            GL.DrawArrays(PrimitiveType.Points, 0, nParticles);
   
        }

        /// <summary>
        /// Gives the neighbour program the grid sizes and the previous-step particle textures on
        /// units 0 and 1, matching the pair the physics pass will read next.
        /// </summary>
        void bindNearestNeighbourUniforms() {

            //Bind texture ids
            int fragTexWidth = GL.GetUniformLocation(nnShaderProgram, "texWidth");
            int cubeWidthId = GL.GetUniformLocation(nnShaderProgram, "cubeRes");
            int prevTex1Uniform = GL.GetUniformLocation(nnShaderProgram, "posTex");
            int prevTex2Uniform = GL.GetUniformLocation(nnShaderProgram, "velTex");
 
            GL.UseProgram(nnShaderProgram);

            //Fragment texture width
            GL.Uniform1(fragTexWidth, nnTexWidth);
            GL.Uniform1(cubeWidthId, nnCubeWidth);

            //Positions from previous time step
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, isTargetFBO_A ? posTexID_B : posTexID_A);
            GL.Uniform1(prevTex1Uniform, 0);

            //Velocities from previous time step
            GL.ActiveTexture(TextureUnit.Texture1);
            GL.BindTexture(TextureTarget.Texture2D, isTargetFBO_A ? velTexID_B : velTexID_A);
            GL.Uniform1(prevTex2Uniform, 1);

            GL.GetError();
        }



        /// <summary>
        /// Sets up the physics program before drawPosVelOffScreen. Times arrive in milliseconds and
        /// are divided by 1000; the target path uses time / 2000. sphereRadii must have at least as
        /// many entries as spherePositions, or the loop throws IndexOutOfRangeException. Texture
        /// units are 0 previous positions, 1 previous velocities, 2 the 3D velocity field, and 3–5
        /// the neighbour count, velocity and position textures.
        /// </summary>
        void bindPhysicsUniforms(double time, double timeDelta, Vector3[] spherePositions, float[] sphereRadii) {
                        
            //Bind Texture ids            
            int timeUniform = GL.GetUniformLocation(physShaderProgram, "time");
            int timeDeltaUniform = GL.GetUniformLocation(physShaderProgram, "timeDelta");
            int simStartUniform = GL.GetUniformLocation(physShaderProgram, "simStartTime");
            int fragTexWidth = GL.GetUniformLocation(physShaderProgram, "texWidth");
            int sphereCountUniform = GL.GetUniformLocation(physShaderProgram, "sphere_cnt");
            int spherePosUniform = GL.GetUniformLocation(physShaderProgram, "spherePositions");
            int sphereRadiusUniform = GL.GetUniformLocation(physShaderProgram, "sphereRadii");
            int wallUniform = GL.GetUniformLocation(physShaderProgram, "walls");

            int targetPosUniform = GL.GetUniformLocation(physShaderProgram, "targetPos");
            int prevTex1Uniform = GL.GetUniformLocation(physShaderProgram, "prevPosTex");
            int prevTex2Uniform = GL.GetUniformLocation(physShaderProgram, "prevVelTex");
            int velFieldTexUniform = GL.GetUniformLocation(physShaderProgram, "velFieldTex");
            int nnCountTexUniform = GL.GetUniformLocation(physShaderProgram, "nnCountTex");
            int nnVelTexUniform = GL.GetUniformLocation(physShaderProgram, "nnVelTex");
            int nnPosTexUniform = GL.GetUniformLocation(physShaderProgram, "nnPosTex");
            int nnTexWidthUniform = GL.GetUniformLocation(physShaderProgram, "nnTexWidth");
            int nnCubeWidthUniform = GL.GetUniformLocation(physShaderProgram, "cubeRes");


            GL.UseProgram(physShaderProgram);

            //Set the simulation time
            GL.Uniform1(timeUniform, (float)time/ 1000.0f);
            GL.Uniform1(timeDeltaUniform, (float)timeDelta / 1000.0f);
            GL.Uniform1(simStartUniform, simStartTime);

            //Fragment texture width
            GL.Uniform1(fragTexWidth, texwidth);

            GL.Uniform3(targetPosUniform, getTargetPosition((float)time/ 2000.0f));
            GL.Uniform1(sphereCountUniform, spherePositions.Length); 
   
            //bind spheres
            for(int i = 0; i < spherePositions.Length; i++){

                GL.Uniform3(spherePosUniform + i, spherePositions[i]);
                GL.Uniform1(sphereRadiusUniform + i, sphereRadii[i]);
            }


            //bind walls
            for(int i = 0; i < wallPositions.Length; i++){
                GL.Uniform1(wallUniform + i, wallPositions[i]);
            }


            //Bind the texture with previous timestep positions
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, isTargetFBO_A ? posTexID_B : posTexID_A);
            GL.Uniform1(prevTex1Uniform, 0);

            //Bind the texture with previous timestep velocities
            GL.ActiveTexture(TextureUnit.Texture1);
            GL.BindTexture(TextureTarget.Texture2D, isTargetFBO_A ? velTexID_B : velTexID_A);
            GL.Uniform1(prevTex2Uniform, 1);

            //Bind the vector field texture
            // Picks the explosion frame from time in seconds, using the arguments 1.0 and 25.
            int frame = vecField.getVecFieldFrame((float)time/1000.0f, 1.0f, 25f);

            // With simStartTime = 1, frame 0 is forced once time passes 3001 ms; for example, at
            // 3500 the difference is 3500 − 1001 = 2499, which is over 2000.
            if( time - (simStartTime+1000.0f) > 2000.0f) {
                frame = 0;
            }

            // The chosen frame's voxel data is uploaded again on every physics step, even when the
            // frame has not changed.
            texGen.update3dTexture(velFieldTexture, vecField.getWidth(), vecField.getHeight(), vecField.getDepth(), vecField.getVoxelDataForFrame(frame));

            GL.ActiveTexture(TextureUnit.Texture2);
            GL.BindTexture(TextureTarget.Texture3D, velFieldTexture);
            GL.Uniform1(velFieldTexUniform, 2);

            //Bind the texture with nearest neighbour data
            GL.ActiveTexture(TextureUnit.Texture3);
            GL.BindTexture(TextureTarget.Texture2D, nnCountTexID);
            GL.Uniform1(nnCountTexUniform, 3);

            GL.ActiveTexture(TextureUnit.Texture4);
            GL.BindTexture(TextureTarget.Texture2D, nnVelTexID);
            GL.Uniform1(nnVelTexUniform, 4);

            GL.ActiveTexture(TextureUnit.Texture5);
            GL.BindTexture(TextureTarget.Texture2D, nnPosTexID);
            GL.Uniform1(nnPosTexUniform, 5);

            GL.Uniform1(nnTexWidthUniform, nnTexWidth);
            GL.Uniform1(nnCubeWidthUniform, nnCubeWidth);

            GL.GetError();
        }


        /// <summary>
        /// Binds the same previous-state pair that the physics pass read, plus the three neighbour
        /// textures on units 2–4. The mvp matrix is sent without transposing.
        /// </summary>
        void bindStuffForOnscreenDraw(Matrix4 mvp)
        {

            //Bind texture ids
            int tex1Uniform = GL.GetUniformLocation(drawShaderProgram, "posTex");
            int tex2Uniform = GL.GetUniformLocation(drawShaderProgram, "velTex");
            int tex3Uniform = GL.GetUniformLocation(drawShaderProgram, "nnCountTex");
            int tex4Uniform = GL.GetUniformLocation(drawShaderProgram, "nnVelTex");
            int tex5Uniform = GL.GetUniformLocation(drawShaderProgram, "nnPosTex");
            int mvpUniform = GL.GetUniformLocation(drawShaderProgram, "mvp");
            int nnTexWidthUniform = GL.GetUniformLocation(drawShaderProgram, "nnTexWidth");
            int nnCubeWidthUniform = GL.GetUniformLocation(drawShaderProgram, "cubeRes");

            GL.UseProgram(drawShaderProgram);

            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, isTargetFBO_A ? posTexID_B : posTexID_A);
            GL.Uniform1(tex1Uniform, 0);

            GL.ActiveTexture(TextureUnit.Texture1);
            GL.BindTexture(TextureTarget.Texture2D, isTargetFBO_A ? velTexID_B : velTexID_A);
            GL.Uniform1(tex2Uniform, 1);


            GL.ActiveTexture(TextureUnit.Texture2);
            GL.BindTexture(TextureTarget.Texture2D, nnCountTexID);
            GL.Uniform1(tex3Uniform, 2);

            GL.ActiveTexture(TextureUnit.Texture3);
            GL.BindTexture(TextureTarget.Texture2D, nnVelTexID);
            GL.Uniform1(tex4Uniform, 3);

            GL.ActiveTexture(TextureUnit.Texture4);
            GL.BindTexture(TextureTarget.Texture2D, nnPosTexID);
            GL.Uniform1(tex5Uniform, 4);

            GL.UniformMatrix4(mvpUniform, false, ref mvp);
            GL.Uniform1(nnTexWidthUniform, nnTexWidth);
            GL.Uniform1(nnCubeWidthUniform, nnCubeWidth);
        
            GL.GetError();
        }

        /// <summary>
        /// Additive blending with depth writes off means overlapping points brighten the pixel and
        /// do not hide points drawn later. The depth mask and the blend state are restored
        /// afterwards, so later passes start from the same state.
        /// </summary>
        void drawOnScreen(GameWindow window){

            GL.GetError();

            //Draw particles on screen

            //Add colours together
            GL.Enable(EnableCap.Blend);
            GL.DepthMask(false);

            GL.BlendEquation(BlendEquationMode.FuncAdd);
            GL.BlendFunc(BlendingFactorSrc.One, BlendingFactorDest.One);

            GL.PointSize(1.0f);
            GL.Enable(EnableCap.PointSmooth);
            GL.DrawArrays(PrimitiveType.Points, 0, nParticles);

            GL.Disable(EnableCap.PointSmooth);
            GL.PointSize(1.0f);
            GL.DepthMask(true);
            GL.Disable(EnableCap.Blend);

            GL.GetError();
        }


        /// <summary>
        /// Moves a point along a closed path. At timeBase 0 every sine is 0, so the vector becomes
        /// (0,0,0) and only the offset remains: (0, 0.5, 0). At π/2 it is (−1, ≈0, 0) × 1 × 0.5,
        /// giving (−0.5, 0.5, 0). X and Z stay in [−0.5, 0.5], and Y stays in [0.45, 0.55].
        /// </summary>
        public Vector3 getTargetPosition(float timeBase){
            
            Vector3 targPos = new Vector3( 
                (float)-Math.Sin(timeBase),        
                (float)-Math.Sin(timeBase*4.0),       
                (float)-Math.Cos(timeBase)
            );
            
            targPos *= (float)Math.Sin(timeBase);
            targPos = Vector3.Multiply(targPos, 0.5f);
            // The raw Y, −sin(4t)·sin(t) × 0.5, lies in [−0.5, 0.5]; scaling by −0.1 squeezes it
            // to [−0.05, 0.05], and adding 0.5 centres it there.
            targPos.Y *= -0.1f;
            targPos.Y += 0.5f;

            return targPos;
        }
    }
}
