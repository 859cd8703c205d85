using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GpuBoids.Tests
{
    public class VectorFieldTests
    {
        [Fact]
        public void LoadFromFileLeavesEmptyEntryAfterTrailingCommaZero()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "1,1,2,0.5,-1.25,2,3,4,");

            var field = new VectorField();
            float[] voxels = field.LoadFromFile(file);

            Assert.Equal(new[] { 1, 1, 2 }, new[] { field.getWidth(), field.getHeight(), field.getDepth() });
            Assert.Equal(new[] { 0.5f, -1.25f, 2f, 3f, 4f, 0f }, voxels);
        }

        [Fact]
        public void LoadFramesFromFolderKeepsNameOrderForFramePicking()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // Written out of name order, so that creation order cannot stand in for name order.
            for (int i = 49; i >= 0; i--)
            {
                File.WriteAllText(Path.Combine(folder, $"frame_{i:D2}.txt"), $"1,1,1,{i},0,0");
            }

            var field = new VectorField();
            field.LoadFramesFromFolder(folder, 50);

            // The example in getVecFieldFrame's comment: 3 s after start, 25 fps, frame 25.
            int frame = field.getVecFieldFrame(4.0f, 1.0f, 25f);
            Assert.Equal(25, frame);
            Assert.Equal(25f, field.getVoxelDataForFrame(frame)[0]);
            Assert.Equal(0, field.getVecFieldFrame(0.5f, 1.0f, 25f));
            Assert.Equal(49f, field.getVoxelDataForFrame(49)[0]);

            // Fewer files than maxFrames: the loop runs over the 50 frames that were loaded.
            field.LoadFramesFromFolder(folder, 80);
            Assert.Equal(12f, field.getVoxelDataForFrame(field.getVecFieldFrame(3.5f, 1.0f, 25f))[0]);
        }
    }
}
