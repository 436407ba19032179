/*
 * Keeps every live entity in a static id-keyed registry and gives each one a transform plus at
 * most one component of each of six kinds. Create hands out ids from a counter starting at 1, so 0
 * stays free as Invalid; Find and Kill look ids up in the registry. Attaching a component stores
 * it, stamps it with the owner id, initialises it and then calls the component type's static
 * OnAttach. Kill reverses this for each component and then removes the entity from the registry.
 */
namespace DaldeDex
{
    using System.Collections.Generic;
    using Graphics;
    using Graphics.Particles;
    using Logic;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Audio;

    public class Entity
    {
        private Vector2 m_Position;
        public Vector2 Position { get { return m_Position; } set { m_Position = value; } }
        private Vector2 m_Scale;
        public Vector2 Scale { get { return m_Scale; } set { m_Scale = value; } }
        private float m_Rotation;
        public float Rotation { get { return m_Rotation; } set { m_Rotation = value; } }
        public void OffsetPosition(Vector2 offset)
        {
            m_Position += offset;
        }

        private uint m_UniqueId;
        public uint Id { get { return m_UniqueId; } }

        private LifeLink m_LifeLinkComp = null;
    
        private Drawable m_DrawableComp = null;

        private TextObject m_TextObjectComp = null;

        private LightObject m_LightObjectComp = null;

        private Block m_BlockComp = null;

        private Emitter m_ParticleComp = null;

        /// <summary>
        /// Shared attach step for every component kind. The owner id is assigned before Init runs,
        /// so it is already in place during Init; each Attach overload calls its kind's static
        /// OnAttach only after this returns.
        /// </summary>
        private void DoAttach<TComp>(ref TComp dest, TComp src) where TComp : Component<TComp>
        {
            dest = src;
            src.m_OwnerId = m_UniqueId;
            src.Init();
        }

        public LifeLink LifeLink
        {
            get { return m_LifeLinkComp; }
        }

        public void Attach(LifeLink comp)
        {
            DoAttach(ref m_LifeLinkComp, comp);
            Component<LifeLink>.OnAttach(comp);
        }

        public Drawable Drawable
        {
            get { return m_DrawableComp; }
        }

        public void Attach(Drawable comp)
        {
            DoAttach(ref m_DrawableComp, comp);
            Component<Drawable>.OnAttach(comp);
        }

        public TextObject TextObject
        {
            get
            { return m_TextObjectComp; }
        }

        public void Attach(TextObject comp)
        {
            DoAttach(ref m_TextObjectComp, comp);
            Component<TextObject>.OnAttach(comp);
        }

        public LightObject LightObject
        {
            get
            { return m_LightObjectComp; }
        }

        public void Attach(LightObject comp)
        {
            DoAttach(ref m_LightObjectComp, comp);
            Component<LightObject>.OnAttach(comp);
        }

        public Block Block
        {
            get { return m_BlockComp; }
        }

        public void Attach(Block comp)
        {
            DoAttach(ref  m_BlockComp, comp);
            Component<Block>.OnAttach(comp);
        }

        public Emitter ParticleEmitter
        {
            get
            { return m_ParticleComp; }
        }

        public void Attach(Emitter comp)
        {
            DoAttach(ref m_ParticleComp, comp);
            Component<Emitter>.OnAttach(comp);
        }

        /// <summary>
        /// Returns null rather than throwing for an id that was never issued or has already been
        /// killed, including Invalid (0).
        /// </summary>
        static public Entity Find(uint id)
        {
            if (s_AllEntities.ContainsKey(id))
            {
                return s_AllEntities[id];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Private, so Create is the only way to build an entity and every entity ends up
        /// registered. Starts at the origin with unit scale and no rotation.
        /// </summary>
        Entity(uint myId)
        {
            m_Position = new Vector2(0, 0);
            m_Scale = new Vector2(1, 1);
            m_Rotation = 0f;
            m_UniqueId = myId;
        }

        static uint s_NextId = 1;
        public const uint Invalid = 0;

        static Dictionary<uint, Entity> s_AllEntities = new Dictionary<uint, Entity>();

        /// <summary>
        /// Ids come from a counter that only moves forward, so a killed entity's id is not
        /// re-registered by the next Create and a stale id resolves to null through Find.
        /// </summary>
        static public Entity Create()
        {
            uint newId = s_NextId;
            ++s_NextId;
            Entity e = new Entity(newId);
            s_AllEntities.Add(newId, e);
            return e;
        }

        /// <summary>
        /// Each attached component is detached in a fixed order (drawable, block, text, light,
        /// emitter, life link). For each one the static OnDetach hook runs first, then ShutDown,
        /// then the field is cleared. Returns false and changes nothing for an unknown id.
        /// </summary>
        static public bool Kill(uint someEntityId)
        {
            if (s_AllEntities.ContainsKey(someEntityId))
            {
                Entity e = s_AllEntities[someEntityId];
                if (e.m_DrawableComp != null)
                {
                    Component<Drawable>.OnDetach(e.m_DrawableComp);
                    e.m_DrawableComp.ShutDown();
                    e.m_DrawableComp = null;
                }
                if (e.m_BlockComp != null)
                {
                    Component<Block>.OnDetach(e.m_BlockComp);
                    e.m_BlockComp.ShutDown();
                    e.m_BlockComp = null;
                }
                if (e.m_TextObjectComp != null)
                {
                    Component<TextObject>.OnDetach(e.m_TextObjectComp);
                    e.m_TextObjectComp.ShutDown();
                    e.m_TextObjectComp = null;
                }
                if (e.m_LightObjectComp != null)
                {
                    Component<LightObject>.OnDetach(e.m_LightObjectComp);
                    e.m_LightObjectComp.ShutDown();
                    e.m_LightObjectComp = null;
                }
                if (e.m_ParticleComp != null)
                {
                    Component<Emitter>.OnDetach(e.m_ParticleComp);
                    e.m_ParticleComp.ShutDown();
                    e.m_ParticleComp = null;
                }
                if (e.m_LifeLinkComp != null)
                {
                    Component<LifeLink>.OnDetach(e.m_LifeLinkComp);
                    e.m_LifeLinkComp.ShutDown();
                    e.m_LifeLinkComp = null;
                }
                s_AllEntities.Remove(someEntityId);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lazily walks the registry on each enumeration and yields only entities that carry a
        /// Block. Creating or killing entities during the walk changes the dictionary, which makes
        /// its enumerator throw on the next step.
        /// </summary>
        static public IEnumerable<Block> AllBlocks
        {
            get
            {
                foreach (var kvPair in s_AllEntities)
                {
                    Block b = kvPair.Value.m_BlockComp;
                    if (b != null)
                    {
                        yield return b;
                    }
                }
            }
        }
    }
}
