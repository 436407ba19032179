/*
 * A light component attached to an entity holds a texture together with its center and
 * reciprocal-size pre-scale. It also derives a clamped 2D position, a depth and a scale from its
 * owner. Setting Texture registers the texture through addTextureDelegate, while setting
 * TextureName fetches one through getTextureDelegate. Either setter resets TextureRect to the full
 * texture and recomputes Center and PreScale, so the matching delegate must be assigned before
 * that setter runs.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace DaldeDex.Graphics
{
    public class LightObject : Component<LightObject>
    {
        /// <summary>
        /// ComputePosition clamps X and Y to [-8, 8], and the Z setter clamps Z to [0, 8].
        /// </summary>
        public const float MIN_LIGHT_X = -8f;
        public const float MAX_LIGHT_X =  8f;
        public const float MIN_LIGHT_Y = -8f;
        public const float MAX_LIGHT_Y =  8f;      
        public const float MIN_LIGHT_Z =  0f;
        public const float MAX_LIGHT_Z =  8f;
        public const float MAX_LIGHT_SCALE = 5.0f;

        private float m_Z;

        private Rectangle m_TextureRect;
        private Texture2D m_Texture;
        private string m_TextureName;

        private float m_Attenuation;
        private Vector2 m_Center;
        private Vector2 m_PreScale;

        public Drawable.GetTextureDelegate getTextureDelegate;
        public Drawable.AddTextureDelegate addTextureDelegate;

        public float Z
        {
            get { return m_Z; }
            // Out-of-range values are clamped rather than rejected, so setting 12 stores 8 and
            // setting -1 stores 0.
            set { m_Z = MathHelper.Clamp(value, MIN_LIGHT_Z, MAX_LIGHT_Z); }
        }

        public Rectangle TextureRect
        {
            get { return m_TextureRect; }
            // This setter does not recompute anything, so Center and PreScale keep the values
            // derived from the last texture.
            set { m_TextureRect = value; }
        }

        public Texture2D Texture
        {
            get { return m_Texture; }

            set
            {
                // Setup the texture
                m_Texture = value;
                m_TextureName = m_Texture.Name;
                addTextureDelegate.Invoke(m_TextureName, m_Texture);

                // Compute the center and pre-scaling values
                m_TextureRect = new Rectangle(0, 0, m_Texture.Width, m_Texture.Height);
                UpdateCenterAndPrescale();
            }
        }

        public string TextureName
        {
            get { return m_TextureName; }

            set
            {
                // Setup the texture
                m_Texture = getTextureDelegate.Invoke(value);
                // The stored name comes from the returned texture, not from value, so it matches
                // whatever texture the delegate resolved.
                m_TextureName = m_Texture.Name;

                // Compute the center and pre-scaling values
                m_TextureRect = new Rectangle(0, 0, m_Texture.Width, m_Texture.Height);
                UpdateCenterAndPrescale();
            }
        }

        public float Attenuation
        {
            get { return m_Attenuation; }
            set { m_Attenuation = value; }
        }

        public Vector2 Center
        {
            get { return m_Center; }
        }

        public Vector2 PreScale
        {
            get { return m_PreScale; }
        }

        public LightObject()
        {   
            
        }

        public override void Init()
        {
            
        }

        public override void ShutDown()
        {
            
        }

        public Vector2 ComputePosition()
        {
            // Owner is looked up by id on each call, so an owner at (10, -3) yields (8, -3).
            float lightx = MathHelper.Clamp(Owner.Position.X, MIN_LIGHT_X, MAX_LIGHT_X);
            float lighty = MathHelper.Clamp(Owner.Position.Y, MIN_LIGHT_Y, MAX_LIGHT_Y);
            return new Vector2(lightx, lighty);
        }

        public float ComputeScale()
        {
            // Averages the owner's X and Y scale and clamps to [0, MAX_LIGHT_SCALE]; scales 0.5 and
            // 1.5 give 1.
            float scale = ((Owner.Scale.X + Owner.Scale.Y) / 2);
            return MathHelper.Clamp(scale, 0.0f, MAX_LIGHT_SCALE);
        }

        void UpdateCenterAndPrescale()
        {
            var w = (float)m_TextureRect.Width;
            var h = (float)m_TextureRect.Height;
            // Center is half the rect size plus a 0.5/size term. For a 64x32 rect, Center is
            // (32.0078125, 16.015625) and PreScale is (1/64, 1/32).
            m_Center.X = w / 2f + 0.5f / w;
            m_Center.Y = h / 2f + 0.5f / h;

            m_PreScale.X = 1f / m_TextureRect.Width;
            m_PreScale.Y = 1f / m_TextureRect.Height;
        }
    }
}
