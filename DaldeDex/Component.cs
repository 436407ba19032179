/*
 * Subsystem declares init, update and shutdown hooks; Component keeps only its owner's id and
 * looks the Entity up again on every Owner access.
 */
namespace DaldeDex
{
    public abstract class Subsystem
    {
        abstract public void Init();
        abstract public void Update(Microsoft.Xna.Framework.GameTime gameTime);
        abstract public void ShutDown();
    }

    public abstract class Component<TDerivedComponent>
    {
        internal uint m_OwnerId;

        abstract public void Init();
        abstract public void ShutDown();

        public Entity Owner { get { return Entity.Find(m_OwnerId); } }
        public uint OwnerId { get { return m_OwnerId; } }

        public delegate void Callback(TDerivedComponent component);
        /// <summary>
        /// Static fields exist once per closed generic type, so each component type shares one
        /// attach and one detach callback, and both start as a no-op.
        /// </summary>
        public static Callback OnAttach = Nop;
        public static Callback OnDetach = Nop;

        static void Nop(TDerivedComponent component) { }
    }
}
