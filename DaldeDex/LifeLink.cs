using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

namespace DaldeDex
{
    /// <summary>
    /// LifeLink ensures that when an Entity is killed, any Entities which were previously spawned by the original are
    /// destroyed at the same time.
    /// </summary>
    public class LifeLink : Component<LifeLink>
    {
        /// <summary>
        /// Returns null when the entity is missing, and also when it has no LifeLink component.
        /// </summary>
        public static LifeLink FromId(uint linkId)
        {
            Entity ent = Entity.Find(linkId);
            if (ent != null)
                return ent.LifeLink;
            return null;
        }
        
        // These are the parent and child pointers, organized in an intrusive linked-list
        uint m_FirstChild;
        /// <summary>
        /// Id 0 stands for "none" in all four links.
        /// </summary>
        uint m_Parent;
        uint m_NextSibling;
        uint m_PrevSibling;

        private bool IsParent { get { return m_FirstChild != 0; } }
        private bool IsChild { get { return m_Parent != 0; } }

        /// <summary>
        /// Walks the children from the first one along their next-sibling ids.
        /// </summary>
        private IEnumerable<Entity> Children {
            get {
                uint child = m_FirstChild;
                while( child != 0 ) {
                    var ent = Entity.Find(child);
                    yield return ent;
                    child = ent.LifeLink.m_NextSibling;
                }
            }
        } 

        public void AddChild(Entity childEnt)
        {
            if (childEnt.LifeLink == null)
                childEnt.Attach(new LifeLink(this.OwnerId));
            else
                throw new System.InvalidOperationException("The prospective child entity already has a LifeLink component!");
        }

        public void AddChild(uint childId)
        {
            Entity childEnt = Entity.Find(childId);
            if (childEnt != null)
                AddChild(childEnt);
        }

        /// <summary>
        /// Pushes this node to the front of its parent's child list, so the newest child is always
        /// m_FirstChild.
        /// </summary>
        public override void Init()
        {
            LifeLink parent = FromId(m_Parent);
            if (parent != null)
            {
                // Unfortunately, usually the left-shift expansion of sibling nodes needs to occur only when a node's next sibling is dead ;)
                // Since we're here in Init rather than Kill, we need to do a bit of extra run-time checking on my part. :|
                if (parent.IsParent)
                {
                    LifeLink nextSibling = FromId(parent.m_FirstChild);
                    nextSibling.m_PrevSibling = OwnerId;
                    m_NextSibling = nextSibling.OwnerId;
                }
                parent.m_FirstChild = OwnerId;
            }
        }

        /// <summary>
        /// Unlinks this node from its parent's child list, then kills its children.
        /// </summary>
        public override void ShutDown()
        {
            LifeLink parent = FromId(m_Parent);
            if (parent != null)
            {
                if (parent.m_FirstChild == OwnerId)
                    parent.m_FirstChild = m_NextSibling;
                LifeLink prev = FromId(m_PrevSibling);
                if (prev != null)
                    prev.m_NextSibling = m_NextSibling;
                LifeLink next = FromId(m_NextSibling);
                if (next != null)
                    next.m_PrevSibling = m_PrevSibling;
            }
            // If we have children, kill every one of them.
            Entity child;
            // Each child's ShutDown removes it from the front of this list and moves m_FirstChild
            // on, which lets this loop end. If that unlinking were skipped, the loop would never
            // finish.
            while( (child = Entity.Find(m_FirstChild)) != null ) {
                Entity.Kill(child.Id);
            }
        }

        public LifeLink(uint parentEntityId)
        {
            m_Parent = parentEntityId;
        }

        public LifeLink()
        {
        }        
    }
}
