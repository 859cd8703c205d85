/*
 * A vertex layout of position, texture coordinate and normal, with size as its byte stride.
 */
using OpenTK;

namespace GpuBoids
{
    public struct VertexEntry
    {
        public readonly Vector4 position;
        public readonly Vector2 uvCoordinate;
        public readonly Vector3 normal;

        public VertexEntry(Vector4 position, Vector2 uvCoordinate, Vector3 normal)
        {
            this.position = position;
            this.uvCoordinate = uvCoordinate;
            this.normal = normal;
        }

        /// <summary>
        /// Nine four-byte floats give 36 bytes.
        /// </summary>
        public const int size = (4 + 2 + 3) * 4;
    }
}
