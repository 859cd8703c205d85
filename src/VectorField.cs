/*
 * Loads vector fields stored as comma-separated text: three integer dimensions followed by three
 * floats per voxel. A single file sets the current voxels and sizes; loading a folder calls the
 * single-file loader once per file and keeps each result as an animation frame, so width, height
 * and depth come from the last file read. getVecFieldFrame turns elapsed time into a looping frame
 * index for getVoxelDataForFrame, and both need LoadFramesFromFolder to have run first.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace GpuBoids
{
    class VectorField
    {
        private int w, h, d;
        private float[] voxels;
        private List<float[]> frameVoxels;

        public VectorField()
        {
        }

        public float[] LoadFromFile(String file)
        {
            // read whole file and split values at commas
            String[] values = System.IO.File.ReadAllText(file).Split(new char[] { ',' });
            // Header values are parsed with the current culture, voxel values with the invariant
            // culture, so voxel decimals must use a point.
            w = int.Parse(values[0]);
            h = int.Parse(values[1]);
            d = int.Parse(values[2]);

            float[] newVoxels = new float[w * h * d * 3];
            for (int i = 3; i < values.Length; ++i)
            {
                String val = values[i];
                // Empty entries, such as one after a trailing comma, are skipped and leave a zero
                // in that slot.
                if (val.Length > 0)
                {
                    newVoxels[i - 3] = float.Parse(val, CultureInfo.InvariantCulture);
                }
            }

            voxels = newVoxels;
            
            return newVoxels;
        }

        /// <summary>
        /// Loads up to maxFrames files in name order, since GetFiles returns them in no set order.
        /// </summary>
        public void LoadFramesFromFolder(String folder, int maxFrames = 50)
        {
            DirectoryInfo directory = new DirectoryInfo(folder);
            FileInfo[] files = directory.GetFiles("*.txt").OrderBy(f => f.Name, StringComparer.Ordinal).ToArray();
            frameVoxels = new List<float[]>();

            int i = 0;
            foreach (FileInfo file in files)
            {
                if (i >= maxFrames) break;
                // Each call also overwrites w, h, d and voxels, so they reflect the last frame
                // loaded.
                frameVoxels.Add(LoadFromFile(Path.Combine(folder, file.Name)));
                ++i;
            }
        }

        public int getWidth()
        {
            return w;
        }

        public int getHeight()
        {
            return h;
        }

        public int getDepth()
        {
            return d;
        }

        public float[] getVoxelData()
        {
            return voxels;
        }

        public float[] getVoxelDataForFrame(int frame)
        {
            return frameVoxels[frame];
        }

        /// <summary>
        /// Example: 50 frames loaded, fps 25 gives a 2 s loop; at 3 s after start, loops = 1.5,
        /// giving frame 25. Before startTime the result is 0.
        /// </summary>
        public int getVecFieldFrame(float time, float startTime, float fps)
        {
            float animTime = Math.Max(time - startTime, 0);
            float totalVecFieldTime = frameVoxels.Count / fps;
            float loops = animTime / totalVecFieldTime;

            // Keeps only the fractional part of loops and scales it to a frame index below the
            // frame count.
            return (int)Math.Floor((loops - (float)Math.Floor(loops)) * frameVoxels.Count);
        }
    }
}
