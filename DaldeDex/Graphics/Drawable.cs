/*
 * Holds a sprite's texture maps (diffuse, normal, glow, crepuscular), tint, z order and mirroring,
 * and draws it with SpriteBatch at its owner's position, rotation and scale. Name setters load
 * textures through getTextureDelegate, and the ZOrder and AnimationID setters call
 * sortZOrderDelegate and animationVerificationDelegate, so those delegates must be assigned before
 * those setters are used. Setting the diffuse map or the texture rect recomputes the origin and a
 * pre-scale that shrinks the rect to a unit quad. The owner's Scale is then the drawn size before
 * any batch transform. The Draw delegate draws the current animation cell or the static texture
 * rect, depending on whether the last AnimationID passed verification.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using static DaldeDex.Graphics.Graphics;

namespace DaldeDex.Graphics
{
    public class Drawable : Component<Drawable>
    {
        public const float DEFAULT_DRAWABLE_WIDTH = 1.0f;
        public const float DEFAULT_DRAWABLE_HEIGHT = 1.0f;

        /// <summary>
        /// Fixed at construction; this layer is what sortZOrderDelegate receives.
        /// </summary>
        private DrawLayerType m_DrawLayer;

        public delegate void AddTextureDelegate(string n, Texture2D t);

        // ZOrder and effects for sorting priority and reflection effects
        private float m_ZOrder         = 0;
        private SpriteEffects m_SpriteEffects = SpriteEffects.None; 

        // Diffuse mapping
        private string     m_DiffuseMapName;
        private Texture2D  m_DiffuseMap       = null;
        private bool       m_IsDiffuseMapped  = false;

        // Normal mapping
        private string     m_NormalMapName;
        private Texture2D  m_NormalMap        = null;
        private bool       m_IsNormalMapped   = false;
        private bool       m_IsLit            = false; 

        // Glow mapping
        private string     m_GlowMapName;
        private Texture2D  m_GlowMap          = null;
        private float      m_GlowCoefficient  = 0.0f;
        private Color      m_GlowColor;
        private bool       m_IsGlowMapped     = false;

        // Crepuscular mapping
        private string     m_CrepuscularMapName;
        private Texture2D  m_CrepuscularMap   = null;
        private float      m_CrepuscularAtten = 0.0f;
        private Color      m_CrepuscularColor;
        private bool       m_EmitGodRays      = false;

        // Texture mapping
        private Rectangle m_TextureRect;

        // Color modulation (use sparingly)
        private Color m_ModulationColor;

        private uint m_AnimationID = 0;

        public delegate bool VerifyAnimationID(uint animationID);

        /// <summary>
        /// Consulted by the AnimationID setter to decide whether an id may be used.
        /// </summary>
        public VerifyAnimationID animationVerificationDelegate;

        public delegate void DrawDelegate(SpriteBatch sb, Dictionary<uint, Animation> animations);

        public delegate void SortZOrder(DrawLayerType dl);

        public SortZOrder sortZOrderDelegate;

        private DrawDelegate m_CurrentDrawMethod;
        private Vector2 m_Center;
        private Vector2 m_PreScale;

        public DrawLayerType DrawLayer
        {
            get { return m_DrawLayer;  }
        }

        public float ZOrder
        {
            get { return m_ZOrder; }
            set
            {
                using (new Profiler.TimedBlock("Drawable.ZOrder.set"))
                {
                    // Changes within Single.Epsilon skip the clamp and the resort, so setting the
                    // same depth again costs nothing.
                    if (Math.Abs(m_ZOrder - value) > Single.Epsilon)
                    {
                        // Depth is clamped to 0..1, the range SpriteBatch layer depth takes, and
                        // the layer is resorted after every real change.
                        m_ZOrder = MathHelper.Clamp(value, 0.0f, 1.0f);

                        sortZOrderDelegate(m_DrawLayer);
                    }
                }
            }
        }

        public SpriteEffects SpriteReflectionEffects
        {
            get { return m_SpriteEffects;  }
            set { m_SpriteEffects = value; }
        }

        public string DiffuseMapName
        {
            get { return m_DiffuseMapName;  }
            set
            {
                using (new Profiler.TimedBlock("Drawable.DiffuseMapName.set"))
                {
                    // The stored name is the loaded texture's Name, not the string passed in. The
                    // texture rect is reset to the whole texture, discarding any sub-rectangle set
                    // earlier. IsDiffuseMapped is not changed here.
                    m_DiffuseMap = getTextureDelegate(value);
                    m_DiffuseMapName = m_DiffuseMap.Name;
                    m_TextureRect = new Rectangle(0, 0, m_DiffuseMap.Width, m_DiffuseMap.Height);

                    UpdateCenterAndPreScale();
                }
            }
        }

        public Texture2D DiffuseMap
        {
            get { return m_DiffuseMap; }
            set
            {
                // Same as DiffuseMapName without the lookup; value must be non-null, since its
                // Name and size are read.
                m_DiffuseMap = value;
                m_DiffuseMapName = m_DiffuseMap.Name;
                m_TextureRect = new Rectangle(0, 0, m_DiffuseMap.Width, m_DiffuseMap.Height);

                UpdateCenterAndPreScale();
            }
        }

        public bool IsDiffuseMapped
        {
            get { return m_IsDiffuseMapped; }
            set { m_IsDiffuseMapped = value; }
        }

        public string NormalMapName
        {
            get { return m_NormalMapName; }
            set
            {
                using (new Profiler.TimedBlock("Drawable.NormalMapName.set"))
                {
                    m_NormalMap = getTextureDelegate(value);
                    m_NormalMapName = m_NormalMap.Name;
                    // Assigning a normal map turns on both normal mapping and lighting.
                    m_IsNormalMapped = true;
                    m_IsLit = true;
                }
            }
        }

        public Texture2D NormalMap
        {
            get { return m_NormalMap; }
            set
            {
                m_NormalMap = value;
                m_NormalMapName = m_NormalMap.Name;
                m_IsNormalMapped = true;
                m_IsLit = true;
            }
        }

        public bool IsNormalMapped
        {
            get { return m_IsNormalMapped; }
            set { m_IsNormalMapped = value; }
        }

        public bool IsLit
        {
            get { return m_IsLit; }
            set
            {
                // Lighting and normal mapping are toggled together here, while IsNormalMapped
                // alone changes only its own flag.
                m_IsLit = value;
                m_IsNormalMapped = value;
            }
        }

        public string GlowMapName
        {
            get { return m_GlowMapName; }
            set
            {
                using (new Profiler.TimedBlock("Drawable.GlowMapName.set"))
                {
                    // Unlike the diffuse setters, this leaves the texture rect, center and
                    // pre-scale alone; HackSetPreScaleAndTextureRectForGlowMap sizes them to the
                    // glow map.
                    m_GlowMap = getTextureDelegate(value);
                    m_GlowMapName = m_GlowMap.Name;
                }
            }
        }

        public Texture2D GlowMap
        {
            get { return m_GlowMap; }
            set
            {
                m_GlowMap = value;
                m_GlowMapName = m_GlowMap.Name;
            }
        }

        public float GlowCoefficient
        {
            get { return m_GlowCoefficient; }
            set { m_GlowCoefficient = MathHelper.Clamp(value, 0.0f, 1.0f); }
        }

        public Color GlowColor
        {
            get { return m_GlowColor; }
            set { m_GlowColor = value; }
        }

        public bool IsGlowMapped
        {
            get { return m_IsGlowMapped; }
            set { m_IsGlowMapped = value; }
        }

        public void HackSetPreScaleAndTextureRectForGlowMap()
        {
            m_TextureRect = new Rectangle(0, 0, m_GlowMap.Width, m_GlowMap.Height);
            UpdateCenterAndPreScale();
        }

        public void HackSetPreScaleForAnimation(Animation myAnim)
        {
            // Only the pre-scale follows the cell; the center stays as computed from the last
            // texture rect.
            Rectangle tempRect = myAnim.CurrentCell;
            m_PreScale.X = 1.0f / tempRect.Width;
            m_PreScale.Y = 1.0f / tempRect.Height;
        }

        public string CrepuscularMapName
        {
            get { return m_CrepuscularMapName; }
            set {
                // No profiling block and no flag change here; EmitGodRays is set separately.
                m_CrepuscularMap = getTextureDelegate(value);
                m_CrepuscularMapName = m_CrepuscularMap.Name;
            }
        }

        public Texture2D CrepuscularMap
        {
            get { return m_CrepuscularMap; }
            set {
                m_CrepuscularMap = value;
                m_CrepuscularMapName = m_CrepuscularMap.Name;
            }
        }

        public float CrepuscularAttenuation
        {
            get { return m_CrepuscularAtten; }
            set { m_CrepuscularAtten = MathHelper.Clamp(value, 0.0f, 1.0f); }
        }

        public Color CrepuscularColor
        {
            get { return m_CrepuscularColor; }
            set { m_CrepuscularColor = value; }
        }

        public bool EmitGodRays
        {
            get { return m_EmitGodRays; }
            set { m_EmitGodRays = value; }
        }

        public Rectangle TextureRect
        {
            get { return m_TextureRect; }
            set
            {
                m_TextureRect = value;

                UpdateCenterAndPreScale();
            }
        }

        public Color ModulationColor
        {
            get { return m_ModulationColor; }
            set { m_ModulationColor = value; }
        }

        public float Alpha
        {
            get { return ((float)m_ModulationColor.A / 255.0f); }
            // Example: 0.5 gives 127.5, truncated to 127, which reads back as about 0.498. Values
            // outside 0..1 are clamped first.
            set { m_ModulationColor.A = (byte)(255 * MathHelper.Clamp(value, 0.0f, 1.0f)); }
        }

        public uint AnimationID
        {
            get { return m_AnimationID; }
            set
            {
                // A rejected id resets to 0 and falls back to drawing the static diffuse texture,
                // so the draw method always matches the stored id.
                if (animationVerificationDelegate(value))
                {
                    m_AnimationID = value;
                    m_CurrentDrawMethod = DrawWithAnimation;
                }
                else
                {
                    m_AnimationID = 0;
                    m_CurrentDrawMethod = DrawWithoutAnimation;
                }
            }
        }

        // readonly
        public DrawDelegate Draw
        {
            get { return m_CurrentDrawMethod; }
        }

        // readonly
        public Vector2 Center
        {
            get { return m_Center; }
        }

        // readonly
        public Vector2 PreScale
        {
            get { return m_PreScale; }
        }

        public Drawable()
        {
            m_DrawLayer = DrawLayerType.GameBoardLayer;
        }
        public Drawable(DrawLayerType drawLayer)
        {
            m_DrawLayer = drawLayer;
        }

        public override void Init()
        {
            // Init restores defaults but does not call UpdateCenterAndPreScale; the pre-scale
            // stays zero, so the sprite draws at zero scale until a diffuse map or a texture rect
            // is set.
            m_SpriteEffects = SpriteEffects.None;
            m_ZOrder = 0.0f;

            m_DiffuseMap = null;

            m_PreScale = Vector2.Zero;
            m_Center = Vector2.Zero;
            m_ModulationColor = Color.White;

            m_GlowColor = Color.White;
            m_TextureRect = new Rectangle();

            // Draw returns this delegate, which is null until Init or an AnimationID set assigns
            // it.
            m_CurrentDrawMethod = DrawWithoutAnimation;

            m_AnimationID = 0;
        }

        public override void ShutDown()
        {
        }

        private void UpdateCenterAndPreScale()
        {
            float w = (float)m_TextureRect.Width;
            float h = (float)m_TextureRect.Height;

            // Example: a 64x32 rect gives center (32.0078125, 16.015625) and pre-scale (0.015625,
            // 0.03125), so the drawn quad spans Owner.Scale units. A rect of zero width or height
            // divides by zero in float, giving infinite values and no exception.
            m_Center.X = (w / 2.0f) + 0.5f / w;
            m_Center.Y = (h / 2.0f) + 0.5f / h;

            // 1.0f by default is the width or the height of
            // the quad (before it is transformed by the scale).
            m_PreScale.X = 1.0f / (float)(m_TextureRect.Width);
            m_PreScale.Y = 1.0f / (float)(m_TextureRect.Height);
        }

        /// <summary>
        /// Encapsulates the logic of how to draw a drawable when an animation has
        /// been selected. This duplicates the code below because of the conditional
        /// which looks up the animation in the list.
        /// </summary>
        /// <param name="sb"></param>
        /// <param name="animations"></param>
        private void DrawWithAnimation(SpriteBatch sb, Dictionary<uint, Animation> animations)
        {
            // animations must contain m_AnimationID, or the Dictionary indexer throws
            // KeyNotFoundException; the delegate checked the id only when it was set. The Y
            // position and the rotation are negated, mirroring the owner's coordinates across the
            // X axis before they reach SpriteBatch.
            sb.Draw(
            // Diffuse texture
            animations[m_AnimationID].Texture,
            // Position
            new Vector2(Owner.Position.X, -Owner.Position.Y),
            // Texture rect
            animations[m_AnimationID].CurrentCell,
            // Color
            m_ModulationColor,
            // Rotation
            -Owner.Rotation,
            // Origin
            m_Center,
            // Scale
            new Vector2(Owner.Scale.X * m_PreScale.X, Owner.Scale.Y * m_PreScale.Y),
            // Effects
            m_SpriteEffects,
            // Z order
            m_ZOrder
            );
        }

        /// <summary>
        /// Encapsulates the logic of how to draw a drawable when an animation has
        /// not been selected. This duplicates the code above.
        /// </summary>
        /// <param name="sb"></param>
        /// <param name="a"></param>
        private void DrawWithoutAnimation(SpriteBatch sb, Dictionary<uint, Animation> a)
        {
            // Same as DrawWithAnimation, except that the texture and source rect come from the
            // diffuse map and m_TextureRect; the dictionary is ignored, and m_DiffuseMap must be
            // set.
            sb.Draw(
            // Diffuse texture
            m_DiffuseMap,
            // Position
            new Vector2(Owner.Position.X, -Owner.Position.Y),
            // Texture rect
            m_TextureRect,
            // Color
            m_ModulationColor,
            // Rotation
            -Owner.Rotation,
            // Origin
            m_Center,
            // Scale
            new Vector2(Owner.Scale.X * m_PreScale.X, Owner.Scale.Y * m_PreScale.Y),
            // Effects
            m_SpriteEffects,
            // Z order
            m_ZOrder
            );
        }

        public delegate Texture2D GetTextureDelegate(string n);

        /// <summary>
        /// Must be assigned before any map name setter runs, since each calls it at once and reads
        /// Name from the result.
        /// </summary>
        public GetTextureDelegate getTextureDelegate;
    }
}
