/*
 * Keeps process-wide pools of cloned particle effects and dynamic vertex buffers, plus one shared
 * index buffer, so emitters borrow and return GPU resources instead of creating their own. The
 * static constructor only creates empty lists; Init must run once with a ContentManager and
 * GraphicsDevice before any Alloc call, to load the shader, fill each pool and build the index
 * buffer. Alloc methods pop from the end of a pool and create a new object when it is empty, and
 * Free methods push back, so pools can grow past their starting sizes. ShutDown disposes what is
 * pooled and clears the lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using XnaEffect = Microsoft.Xna.Framework.Graphics.Effect;

namespace DaldeDex.Graphics.Particles
{
    /// <summary>
    /// Static particle class that handles shared particle resources, such as pools of VertexBuffers and effect parameters, across multiple emitters.
    /// </summary>
    public static class SharedResources
    {
        #region Fields

        private const int STARTING_SHADER_EFFECT_POOL_SIZE = 256;
        public const int MAX_PARTICLES_PER_EMITTER = 2048;

        /// <summary>
        /// Vertex requests up to 512 (128 quads at four vertices each) are served from the small
        /// pool.
        /// </summary>
        private const int SMALL_VBUFFER_SIZE = 512;
        private const int SMALL_VBUFFER_POOL_SIZE = 256;
        /// <summary>
        /// 2048 particles times four vertices gives 8192 vertices, one full emitter's worth of
        /// quads.
        /// </summary>
        private const int LARGE_VBUFFER_SIZE = MAX_PARTICLES_PER_EMITTER * 4;
        private const int LARGE_VBUFFER_POOL_SIZE = 8;

        private static ContentManager s_Content = null;
        private static XnaEffect s_ParticleShader = null;
        private static List<XnaEffect> s_ClonedEffectPool = null;

        private static IndexBuffer s_StaticIndexBuffer = null;
        private static List<DynamicVertexBuffer> s_SmallVertexBufferPool = null;
        private static List<DynamicVertexBuffer> s_LargeVertexBufferPool = null;

        #endregion


        #region Properties

        public static ContentManager Content 
        { 
            get
            {
                return s_Content;
            }
        }
        public static IndexBuffer SharedStaticIndexBuffer
        {
            get
            {
                return s_StaticIndexBuffer;
            }
        }

        #endregion


        #region Constructor

        /// <summary>
        /// Only list capacities are reserved here; the lists stay empty until Init fills them.
        /// </summary>
        static SharedResources()
        {
            s_ClonedEffectPool = new List<XnaEffect>(STARTING_SHADER_EFFECT_POOL_SIZE);
            s_SmallVertexBufferPool = new List<DynamicVertexBuffer>(SMALL_VBUFFER_POOL_SIZE);
            s_LargeVertexBufferPool = new List<DynamicVertexBuffer>(LARGE_VBUFFER_POOL_SIZE);
        }

        #endregion


        #region Engine Init and ShutDown

        public static void Init(ContentManager contentManager, GraphicsDevice gd)
        {
            s_Content = contentManager;
            s_ParticleShader = contentManager.Load<XnaEffect>("Effects/ParticleEffect");

            for (int i = 0; i < STARTING_SHADER_EFFECT_POOL_SIZE; ++i)
            {
                s_ClonedEffectPool.Add(s_ParticleShader.Clone());
            }

            for (int i = 0; i < SMALL_VBUFFER_POOL_SIZE; ++i)
            {
                s_SmallVertexBufferPool.Add(CreateVertexBuffer(SMALL_VBUFFER_SIZE, gd));
            }
            for (int i = 0; i < LARGE_VBUFFER_POOL_SIZE; ++i)
            {
                s_LargeVertexBufferPool.Add(CreateVertexBuffer(LARGE_VBUFFER_SIZE, gd));
            }

            // Create the static Index Buffer (Dexcription of primitives drawn, from vertex data)
            ushort[] indices = new ushort[MAX_PARTICLES_PER_EMITTER * 6];
            // Each particle i owns vertices 4i to 4i+3 and is drawn as two triangles, (4i, 4i+2,
            // 4i+1) and (4i, 4i+3, 4i+2); for i = 1 that is 4, 6, 5 and 4, 7, 6. The highest
            // index, 8191, fits the 16-bit element size, and the buffer holds 12288 indices.
            for (int i = 0; i < MAX_PARTICLES_PER_EMITTER; ++i)
            {
                indices[i * 6] = (ushort)(i * 4);
                indices[i * 6 + 2] = (ushort)(i * 4 + 1);
                indices[i * 6 + 1] = (ushort)(i * 4 + 2);

                indices[i * 6 + 3] = (ushort)(i * 4);
                indices[i * 6 + 5] = (ushort)(i * 4 + 2);
                indices[i * 6 + 4] = (ushort)(i * 4 + 3);
            }
            s_StaticIndexBuffer = new IndexBuffer(gd, IndexElementSize.SixteenBits, indices.Length, BufferUsage.WriteOnly);
            s_StaticIndexBuffer.SetData<ushort>(indices);
        }

        /// <summary>
        /// Taking the last entry makes RemoveAt cheap, since no elements shift.
        /// </summary>
        internal static XnaEffect AllocShaderEffect()
        {
            if (s_ClonedEffectPool.Count > 0)
            {
                XnaEffect temp = s_ClonedEffectPool[s_ClonedEffectPool.Count-1];
                s_ClonedEffectPool.RemoveAt(s_ClonedEffectPool.Count - 1);
                return temp;
            }
            // A clone made here is not tracked by the pool until it is passed to FreeShaderEffect,
            // which then grows the pool.
            return s_ParticleShader.Clone();
        }
        internal static void FreeShaderEffect(XnaEffect effect)
        {
            s_ClonedEffectPool.Add(effect);
        }

        private static DynamicVertexBuffer CreateVertexBuffer(int numVerts, GraphicsDevice gd)
        {
            return new DynamicVertexBuffer(gd, ParticleVertex.VertexDeclaration,
                numVerts, BufferUsage.WriteOnly);
        }

        internal static DynamicVertexBuffer AllocVertexBuffer(int numVerts, GraphicsDevice gd)
        {
            // Only two buffer sizes exist: up to 512 vertices yields a 512-vertex buffer, and
            // anything larger yields an 8192-vertex buffer, so a request for 600 gets 8192
            // vertices and the caller must not write more than the returned buffer holds.
            if (numVerts <= SMALL_VBUFFER_SIZE)
            {
                if (s_SmallVertexBufferPool.Count > 0)
                {
                    DynamicVertexBuffer temp = s_SmallVertexBufferPool[s_SmallVertexBufferPool.Count - 1];
                    s_SmallVertexBufferPool.RemoveAt(s_SmallVertexBufferPool.Count - 1);
                    return temp;
                }
                else
                    return CreateVertexBuffer(SMALL_VBUFFER_SIZE, gd);
            }
            else
            {
                if (s_LargeVertexBufferPool.Count > 0)
                {
                    DynamicVertexBuffer temp = s_LargeVertexBufferPool[s_LargeVertexBufferPool.Count - 1];
                    s_LargeVertexBufferPool.RemoveAt(s_LargeVertexBufferPool.Count - 1);
                    return temp;
                }
                else
                    return CreateVertexBuffer(LARGE_VBUFFER_SIZE, gd);
            }
        }

        internal static void FreeVertexBuffer(DynamicVertexBuffer vb)
        {
            // The returned buffer's own VertexCount picks its pool, so a buffer goes back to the
            // pool matching the size it was created with.
            if (vb.VertexCount <= SMALL_VBUFFER_SIZE)
            {
                s_SmallVertexBufferPool.Add(vb);
            }
            else
            {
                s_LargeVertexBufferPool.Add(vb);
            }
        }

        /// <summary>
        /// The pooled buffers and effects and the static index buffer are disposed; the
        /// ContentManager is not unloaded here. A later Init call adds new pool entries on top of
        /// the cleared lists.
        /// </summary>
        public static void ShutDown()
        {
            // The base shader is only released, not disposed, because it was loaded through the
            // ContentManager, which keeps ownership of its loaded assets.
            s_ParticleShader = null;
            s_ClonedEffectPool.ForEach(effect => effect.Dispose());
            s_ClonedEffectPool.Clear();
            s_LargeVertexBufferPool.ForEach(buffer => buffer.Dispose());
            s_LargeVertexBufferPool.Clear();
            s_SmallVertexBufferPool.ForEach(buffer => buffer.Dispose());
            s_SmallVertexBufferPool.Clear();
            s_StaticIndexBuffer.Dispose();
            s_Content = null;
        }

        #endregion
    }
}
