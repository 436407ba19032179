/*
 * Defines the per-vertex data for particles and the matching vertex declaration the graphics
 * device uses to read it.
 */
namespace DaldeDex.Graphics.Particles
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Graphics.PackedVector;

    /// <summary>
    /// The structure for storing particle vertex information.
    /// </summary>
    public struct ParticleVertex
    {
        /// <summary>
        /// Byte offsets follow from the field sizes in order: corner 4 (Short2) at 0, position 8 at
        /// 4, velocity 8 at 12, colour 4 at 20, time 4 at 24, giving 28. Velocity is exposed as a
        /// normal and time as a texture coordinate.
        /// </summary>
        public const int sizeInBytes = 28;
        public Short2 corner;
        public Vector2 position;
        public Vector2 velocity;
        public Color random;
        public float time;

        // Describe the layout of this vertex structure.
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration
        (
            new VertexElement(0, VertexElementFormat.Short2, VertexElementUsage.Position, 0),
            new VertexElement(4, VertexElementFormat.Vector2, VertexElementUsage.Position, 1),
            new VertexElement(12, VertexElementFormat.Vector2, VertexElementUsage.Normal, 0),
            new VertexElement(20, VertexElementFormat.Color, VertexElementUsage.Color, 0),
            new VertexElement(24, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 0)
        );
    }
}
