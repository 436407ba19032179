/*
 * Renders the game's sprites. It keeps name-keyed caches of content and tracks every drawable,
 * text object, light and particle emitter through static attach and detach events. Init must run
 * before anything else, because it builds the collections, loads default content and render
 * targets, and only then subscribes to those events. Update advances animations, emitters and the
 * scrolling star background. Draw sorts flagged layers, renders diffuse, normal, lighting, glow
 * and crepuscular passes into offscreen targets of 1280x720 or half that size, and composites them
 * into a 16:9 rectangle on the back buffer. GlobalLightProxy objects read and write the four
 * global light slots through delegates bound to this class.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using DaldeDex.Graphics.Particles;
using Effect = Microsoft.Xna.Framework.Graphics.Effect;


namespace DaldeDex.Graphics
{
	/// <summary>
	/// A wrapper for the XNA Graphics data.
	/// </summary>
	public class Graphics : Subsystem
	{
		#region Draw Layer Types
		/// <summary>
		/// The values double as indices into the per-layer arrays, so they must stay contiguous
		/// from 0 and number DRAW_LAYER_COUNT; Draw renders them in this order, BackgroundLayer
		/// first and HUDLayer last.
		/// </summary>
		public enum DrawLayerType
		{
			BackgroundLayer = 0,
			GameBoardLayer,
			ForegroundLayer,
			HUDLayer
		}
		#endregion

		/// <summary>
		/// Used to track positions of directional lights applied to the entire background.
		/// </summary>
		public class GlobalLightProxy
		{
			#region Global Light Setter/Getter Types

			/// <summary>
			/// The redundant step of storing a unique ID here is so that it is possible
			/// to get the address of the ID and then hide the global light data functions
			/// beyond an XNA or C# boundary.
			/// </summary>
			static private uint ID_GEN = 0;
			/// <summary>
			/// Index into the owning Graphics light arrays. The static counter gives 0, 1, 2 and 3
			/// to the first four proxies constructed, which CreateGlobalLights relies on. Every
			/// accessor call indexes with this value, so it must stay below NUM_GLOBAL_LIGHTS.
			/// </summary>
			private uint m_UniqueID;

			/// <summary>
			/// Each accessor receives the proxy's ID, so one Graphics method can serve all proxies.
			/// </summary>
			public delegate void SetPosDel (uint id, Vector3 pos);
			public delegate Vector3 GetPosDel (uint id);
			public delegate void SetColorDel (uint id, Color col);
			public delegate Color GetColorDel (uint id);
			public delegate void SetAttenDel (uint id, float atten);
			public delegate float GetAttenDel (uint id);

			#endregion

			#region Proxy Data Abstractions

			/// <summary>
			/// Every property forwards to the delegates below, so the proxy holds no light data
			/// itself; using a property before its delegates are assigned throws
			/// NullReferenceException.
			/// </summary>
			public Vector3 Position {
				get { return lightPosGetter.Invoke(m_UniqueID); }
				set { lightPosSetter.Invoke(m_UniqueID, value); }
			}

			/// <summary>
			/// Round-trips through SetGlobalLightColor, which keeps only RGB as floats, so an alpha
			/// written here is dropped and the value read back is opaque.
			/// </summary>
			public Color Color {
				get { return lightColorGetter.Invoke(m_UniqueID); }
				set { lightColorSetter.Invoke(m_UniqueID, value); }
			}

			public float Attenuation {
				get { return lightAttenGetter.Invoke(m_UniqueID); }
				set { lightAttenSetter.Invoke(m_UniqueID, value); }
			}

			#endregion
			
			#region Proxy Handles to Accessors

			/// <summary>
			/// Assigned by CreateGlobalLights to the matching Graphics accessors; they are public
			/// fields, so any code holding a proxy can rebind them.
			/// </summary>
			public Graphics.GlobalLightProxy.SetPosDel lightPosSetter;
			public Graphics.GlobalLightProxy.GetPosDel lightPosGetter;
			public Graphics.GlobalLightProxy.SetColorDel lightColorSetter;
			public Graphics.GlobalLightProxy.GetColorDel lightColorGetter;
			public Graphics.GlobalLightProxy.SetAttenDel lightAttenSetter;
			public Graphics.GlobalLightProxy.GetAttenDel lightAttenGetter;

			#endregion

			#region Constructor

			/// <summary>
			/// Initializes a new instance of the <see cref="DaldeDex.Graphics.Graphics.GlobalLightProxy"/> class.
			/// </summary>
			public GlobalLightProxy() { m_UniqueID = ID_GEN++; }
			#endregion
		}

		#region Data Members

		// Global light setter/getter arrays.
		private Vector3[] m_GlobalLightPositions;
		/// <summary>
		/// Colors are kept as 0..1 RGB vectors, and the whole array is passed to the LightColors
		/// shader parameter in ComputeGlobalLighting.
		/// </summary>
		private Vector3[] m_GlobalLightColors;
		private float[] m_GlobalLightAttenuations;
		private Graphics.GlobalLightProxy[] m_GlobalLights;
		
		// Drawable z-axis sort delegate and constants
		private Comparison<Drawable> m_DrawableSorter;
		/// <summary>
		/// The offscreen passes render at 1280x720 (half of that for glow and rays) whatever the
		/// display resolution; the results are stretched onto the screen at the end of Draw.
		/// </summary>
		public const int PREFFERRED_RESOLUTION_WIDTH = 1280;
		public const int PREFFERRED_RESOLUTION_HEIGHT = 720;
		/// <summary>
		/// World units spanning the 720-pixel target height. A value of 9 gives 80 pixels per unit
		/// and, at 16:9, a visible width of 16 units, which is the span the light and ray encodings
		/// use.
		/// </summary>
		public const float DEFAULT_WORLD_HEIGHT = 9f;
		public const int NUM_GLOBAL_LIGHTS = 4;
		/// <summary>
		/// Sizes every per-layer array and must equal the number of DrawLayerType values.
		/// </summary>
		public const int DRAW_LAYER_COUNT = 4;

		/// <summary>
		/// Set true by ComputeRenderToRect when the viewport is 640 wide at 4:3; nothing in this
		/// class sets it back to false.
		/// </summary>
		public static bool IsStandardDefinition;
		private GraphicsDeviceManager m_Graphics;
		private bool m_IsFullScreen;

		// Default data names.
		private String m_DefaultDiffuseMapName;
		private Texture2D m_DefaultDiffuseMap;
		
		private String m_DefaultNormalMapName;
		private Texture2D m_DefaultNormalMap;
		
		private String m_DefaultGlowMapName;
		private Texture2D m_DefaultGlowMap;
		
		private String m_DefaultEffectName;
		private Effect m_DefaultEffect;
		
		private String m_DefaultLightTextureName;
		private Texture2D m_DefaultLightTexture;
		
		private String m_GlobalLightingEffectName;
		private Effect m_GlobalLightingEffect;

		private String m_NormalEffectName;
		private Effect m_NormalEffect;

		private String m_GlowEffectName;
		private Effect m_GlowEffect;

		private String m_GlowProcessEffectName;
		private Effect m_GlowProcessEffect;

		private String m_LightEffectName;
		private Effect m_LightEffect;
		
		private String m_DefaultFontName;
		private SpriteFont m_DefaultFont;
		/// <summary>
		/// These registries are keyed by owner or animation ID. Dictionary.Add throws on a
		/// duplicate key, so each owner can register only one text object, one light and one
		/// emitter at a time.
		/// </summary>
		private Dictionary<uint, TextObject> m_AllTextObjects;
		private Dictionary<uint, LightObject> m_AllLightObjects;
		private Dictionary<uint, Emitter> m_AllParticleEmitters;
		private Dictionary<uint, Animation> m_AllAnimations;
		
		// Coordinate transforms.
		private Matrix m_WorldToQuarterScreen;
		/// <summary>
		/// Holds scale and translation only: M11 and M22 are pixels per world unit, and M41 and M42
		/// are the screen center. ComputeWorldToScreenCoordMatrix rewrites just those four cells of
		/// the identity matrix set at startup.
		/// </summary>
		private Matrix m_WorldToScreen;
		private float m_WorldCoordHeight;
		
		// We flag each drawable draw layer so that they can be sorted in a more optimal manner.
		private bool[] m_DrawableLayerNeedsSorting;
		/// <summary>
		/// One list per layer. The Deferred sprite batches draw the list in order, so the list
		/// order after sorting decides which sprite covers which.
		/// </summary>
		private List<Drawable>[] m_DrawableLayers;
		private List<Emitter>[] m_ParticleEmitterLayers;
		private List<TextObject>[] m_TextObjectLayers;

		// Debug text output.
		private SpriteBatch  m_DebugTextSpriteBatch;
		private TextLineManager m_DebugTextWriter;
		
		
		// Render target position/size information.
		private Vector2 m_RenderToBasePosition;
		/// <summary>
		/// The final screen rectangle is the base position plus this offset, with the base
		/// dimensions multiplied by the scale; see UpdateRenderToRect.
		/// </summary>
		private Vector2 m_RenderToPositionOffset;
		private Vector2 m_RenderToDimensions;
		private float m_RenderToScale;
		/// <summary>
		/// Ray source in the 0..1 texture space of the quarter target, where (0.5, 0.5) is the
		/// center; CrepuscularRayEmissionPosition converts it to and from world units.
		/// </summary>
		private Vector2 m_CrepRayDirection;

		// Content manager and sprite batch.
		private ContentManager m_Content;
		private SpriteBatch m_AuxSpriteBatch;
		
		// Current post-process effect.
		private RenderTarget2D m_NormalTarget;
		/// <summary>
		/// The diffuse, normal and AuxPref targets are 1280x720; the glow, crepuscular and
		/// AuxQuarter targets are 640x360. AuxQuarter is scratch space, used first by the blur and
		/// then by the ray pass.
		/// </summary>
		private RenderTarget2D m_GlowTarget;
		private RenderTarget2D m_DiffuseTarget;
		private RenderTarget2D m_AuxPrefTarget;
		private RenderTarget2D m_AuxQuarterTarget;
		#endregion
		
		/// <summary>
		/// Only records content names and creates the device manager; all loading and render target
		/// creation happens in Init.
		/// </summary>
		public Graphics(Game game, String contentDirectory, String defaultTextureName)
		{
			m_Graphics = new GraphicsDeviceManager(game);
			m_Content = game.Content;
			m_Content.RootDirectory = contentDirectory;

			m_DefaultEffectName = "Effects/BasicEffect";
			m_NormalEffectName = "Effects/NormalEffect";
			m_GlowEffectName = "Effects/GlowEffect";
			m_GlowProcessEffectName = "Effects/GlowProcess";
			m_LightEffectName = "Effects/LightEffect";
			m_GlobalLightingEffectName = "Effects/GlobalLighting";
			
			m_DefaultFontName = "SpriteFonts/RuneFont";
			
			m_DefaultDiffuseMapName = defaultTextureName;
			m_DefaultNormalMapName = "Textures/DefaultNormalMap";
			m_DefaultGlowMapName = "Textures/DefaultGlowMap";
			m_DefaultLightTextureName = "Textures/DefaultLightMap";
			
			m_StarMapName = "Textures/Background/Stars";
			m_StarGlowMapName = "Textures/Background/StarsGlow";
			m_StarNoiseMapName = "Textures/Background/StarNoise";
			m_StarSkyMapName = "Textures/Background/StarSky";
			m_StarEffectName = "Effects/StarEffect";
			
			m_CrepProcessEffectName = "Effects/CrepuscularProc";
			m_CrepGenEffectName = "Effects/CrepuscularGen";
			
			m_DrawableSorter = CompareDrawableZOrder;
		}
		
		/// <summary>
		/// Order matters here. The collections must exist before LoadDefaultContent adds to them,
		/// the default font must be loaded before BuildDebugTextWriter hands it to the writer, and
		/// the attach events are subscribed last, so no handler runs against unbuilt fields.
		/// </summary>
		public override void Init()
		{
			InitializeViewportAndRelatedData();
			
			// Create all the references we keep.
			BuildObjectCollections();
			
			// Load in content.
			LoadDefaultContent();
			
			// Create light proxy objects.
			CreateGlobalLights();
			
			// Create all the render targets we need.
			CreateRenderTargets();

			// Create debug text writer.
			BuildDebugTextWriter();
			
			// Start out in windowed mode.
			m_IsFullScreen = false;
			
			// Create batch for legacy drawing calls.
			m_AuxSpriteBatch = new SpriteBatch(m_Graphics.GraphicsDevice);

			// Star background data.
			m_StarOffsetRate = 3.9062502e-07f;

			// Default ray direction (points to center of screen).
			m_CrepRayDirection = Vector2.One * 0.5f;

			// Make sure we keep track of all objects that spawn.
			Drawable.OnAttach += this.OnNewDrawable;
			// Detach handlers remove an object by its current DrawLayer, so a component must still
			// report the layer it was attached with when it detaches.
			Drawable.OnDetach += this.OnDeadDrawable;
			
			TextObject.OnAttach += this.OnNewTextObject;
			TextObject.OnDetach += this.OnDeadTextObject;
				
			LightObject.OnAttach += this.OnNewLightObject;
			LightObject.OnDetach += this.OnDeadLightObject;
			
			Emitter.OnAttach += this.OnNewParticleEmitter;
			Emitter.OnDetach += this.OnDeadParticleEmitter;

			// Update the render-to rect.
			ComputeRenderToRect();
		}
		
		/// <summary>
		/// Times arrive in milliseconds. Animations get the raw GameTime, while emitters get
		/// seconds, so a 16.67 ms frame becomes 0.01667.
		/// </summary>
		public override void Update (GameTime gameTime)
		{
			using (new Profiler.TimedBlock("Graphics.Update"))
			{
				var totalTime = (float)gameTime.TotalGameTime.TotalMilliseconds;
				// Star scroll: the offset grows along X by the rate times elapsed milliseconds, so
				// one second at the rate set in Init adds about 0.00039.
				var elapsedTime = (float)gameTime.ElapsedGameTime.TotalMilliseconds;
				// Total game time in milliseconds, later sent as TimeInc to the crepuscular
				// shader; it keeps growing rather than wrapping.
				m_TimeIncrement = totalTime;
				
				// Star background update.
				m_StarOffset += Vector2.UnitX * m_StarOffsetRate * elapsedTime;

				// Drive animations.
				foreach (KeyValuePair<uint, Animation> kvp in m_AllAnimations)
					kvp.Value.Update(gameTime);
					
				// Tick down all emitters.
				float deltaSec = elapsedTime * 0.001f;
				foreach (KeyValuePair<uint, Emitter> kvp in m_AllParticleEmitters)
					kvp.Value.Update(deltaSec);
			}
		}
		
		public override void ShutDown()
		{

		}
		
		
		/// <summary>
		/// Registers the animation under its own Id and returns that Id; a repeated Id makes
		/// Dictionary.Add throw.
		/// </summary>
		public uint CreateAnimation(Texture2D texture, int rows, int columns, int totalCells, double playTime)
		{
			Animation newAnim = new Animation(texture, rows, columns, totalCells, playTime);
			m_AllAnimations.Add(newAnim.Id, newAnim);
			return newAnim.Id;
		}
		
		/// <summary>
		/// Same as the texture overload, but the texture comes from GetTextureByName, so it is
		/// cached by name and loaded on first use.
		/// </summary>
		public uint CreateAnimation(String textureName, int rows, int columns, int totalCells, double playTime)
		{
			Texture2D tempTexture = GetTextureByName(textureName);
			Animation newAnim = new Animation(tempTexture, rows, columns, totalCells, playTime);
			m_AllAnimations.Add(newAnim.Id, newAnim);
			return newAnim.Id;
		}
		
		/// <summary>
		/// Handed to each drawable as animationVerificationDelegate in OnNewDrawable.
		/// </summary>
		public bool HasAnimation(uint animID)
		{
			return m_AllAnimations.ContainsKey(animID);
		}
		
		public uint CreateDebugTextLine(String label, TextLine.StringDelegate stringDelegate)
		{
			return m_DebugTextWriter.AddTextLine(label, stringDelegate);
		}
		
		/// <summary>
		/// Removing an ID that is not present does nothing, because Dictionary.Remove just returns
		/// false.
		/// </summary>
		public void RemoveDebugTextLine(uint textLineID)
		{
			m_DebugTextWriter.TextLines.Remove(textLineID);
		}

		/// <summary>
		/// Pass order matters. The diffuse and normal targets must be complete before
		/// ComputeGlobalLighting and DrawLocalLighting sample them, and the glow blur must finish
		/// with AuxQuarterTarget before the ray pass clears it for its own input. Only lit
		/// game-board sprites go into the diffuse target; unlit ones are drawn after the lighting
		/// passes, so lighting does not alter them.
		/// </summary>
		public void Draw()
		{
			using (new Profiler.TimedBlock("Graphics.Draw"))
			{
				// Only clear the screen while the game is completely inactive.
				if (GameState.CompletelyInactive) {
					// Clears the back buffer and restores the screen viewport, so an inactive
					// frame is plain black at the window size.
					SetAndClearRenderTarget(null, Color.Black);
					SetViewport(m_ScreenViewport);
					return;
				}

				// Re-sort any draw layers whose z-order changed.
				for (int i = 0; i < DRAW_LAYER_COUNT; ++i) {
					// Only layers flagged through FlagDrawLayerForSorting are sorted, and the flag
					// is then cleared. List.Sort is unstable, so drawables with equal ZOrder may
					// swap places after a sort.
					if (m_DrawableLayerNeedsSorting[i]) {
						m_DrawableLayers[i].Sort(m_DrawableSorter);
						m_DrawableLayerNeedsSorting[i] = false;
					}
				}

				// Diffuse pass at preferred resolution.
				SetViewport(m_PreferredRezViewport);
				// Each target is cleared right after being set and fully redrawn every frame;
				// nothing is carried over from the previous frame.
				SetAndClearRenderTarget(m_DiffuseTarget, Color.Black);
				GenerateStarDiffuseData();
				// Background sprites are drawn here regardless of IsLit and land in the diffuse
				// target, so the global lighting pass is applied to them too.
				DrawDiffuseData(m_DefaultEffect, DrawLayerType.BackgroundLayer);
				DrawText(DrawLayerType.BackgroundLayer);
				DrawParticles(DrawLayerType.BackgroundLayer);
				DrawDiffuseDataForLitDrawables(m_DefaultEffect, DrawLayerType.GameBoardLayer);

				// Normal pass.
				SetAndClearRenderTarget(m_NormalTarget, Color.Black);
				// Only the game-board layer writes normals; every other pixel of the normal target
				// stays black from the clear.
				DrawNormalData();

				// Lighting and the remaining layers.
				SetAndClearRenderTarget(m_AuxPrefTarget, Color.Black);
				// Copies the diffuse target through the lighting shader into AuxPrefTarget with
				// Opaque blending, which fills this target; everything after it draws on top.
				ComputeGlobalLighting();
				DrawLocalLighting();
				DrawDiffuseDataForNonLitDrawables(m_DefaultEffect, DrawLayerType.GameBoardLayer);
				DrawText(DrawLayerType.GameBoardLayer);
				DrawParticles(DrawLayerType.GameBoardLayer);
				DrawDiffuseData(m_DefaultEffect, DrawLayerType.ForegroundLayer);
				DrawText(DrawLayerType.ForegroundLayer);
				DrawParticles(DrawLayerType.ForegroundLayer);
				DrawDiffuseData(m_DefaultEffect, DrawLayerType.HUDLayer);
				DrawText(DrawLayerType.HUDLayer);
				DrawParticles(DrawLayerType.HUDLayer);

				// Glow pass at quarter resolution.
				SetViewport(m_QuarterRezViewport);
				// Glow is drawn at 640x360 with the quarter matrix and then blurred. A drawable
				// with GlowCoefficient 0 gets alpha 0 and leaves nothing in this target.
				SetAndClearRenderTarget(m_GlowTarget, Color.Black);
				GenerateStarGlowData();
				DrawGlowData(DrawLayerType.BackgroundLayer);
				DrawGlowData(DrawLayerType.GameBoardLayer);
				DrawGlowData(DrawLayerType.ForegroundLayer);
				DrawGlowData(DrawLayerType.HUDLayer);
				// A sigma of 0.5 is passed to the blur shader for both directions.
				BlurGlowMap(0.5f);

				// Crepuscular ray pass.
				SetAndClearRenderTarget(m_AuxQuarterTarget, Color.Black);
				DrawCrepuscularData(DrawLayerType.BackgroundLayer);
				DrawCrepuscularData(DrawLayerType.GameBoardLayer);
				DrawCrepuscularData(DrawLayerType.ForegroundLayer);
				DrawCrepuscularData(DrawLayerType.HUDLayer);
				// AuxQuarterTarget now holds the ray sources; the process shader reads it and
				// writes the rays into CrepTarget.
				SetAndClearRenderTarget(m_CrepTarget, Color.Black);
				ProcessCrepuscularMap(m_AuxQuarterTarget);

				// Composite everything onto the back buffer.
				SetAndClearRenderTarget(null, Color.Black);
				SetViewport(m_ScreenViewport);
				// The opaque draw lays down the lit scene, and glow and rays are added on top. All
				// three are stretched from their offscreen sizes to m_RenderToRect; for example,
				// 1280x720 and 640x360 both become 1920x1080 on a 1080p display. Areas outside the
				// rect keep the black clear.
				DrawTarget(m_AuxPrefTarget, m_RenderToRect, BlendState.Opaque);
				DrawTarget(m_GlowTarget, m_RenderToRect, BlendState.Additive);
				DrawTarget(m_CrepTarget, m_RenderToRect, BlendState.Additive);
				// Debug text is drawn last, after compositing, so it appears above the scene.
				m_DebugTextWriter.Draw();
			}
		}

		/// <summary>
		/// Returns the cached texture for the name. Otherwise it loads the texture through the
		/// content manager, sets its Name and caches it. The default diffuse map is returned only
		/// when Load gives null.
		/// </summary>
		public Texture2D GetTextureByName(String textureName)
		{
			using (new Profiler.TimedBlock("Graphics.GetTextureByName"))
			{
				if (m_AllTextures.ContainsKey(textureName))
					return m_AllTextures[textureName];

				using (new Profiler.TimedBlock("load tex"))
				{
					Texture2D loadedTexture = m_Content.Load<Texture2D>(textureName);
					if (loadedTexture != null) {
						loadedTexture.Name = textureName;
						m_AllTextures.Add(textureName, loadedTexture);
						return loadedTexture;
					}
					return m_DefaultDiffuseMap;
				}
			}
		}

		/// <summary>
		/// Unlike GetTextureByName, a texture loaded here is cached without setting its Name. The
		/// size comes back as floats, for example (256, 128).
		/// </summary>
		public Vector2 GetTextureExtents(String textureName)
		{
			if (!m_AllTextures.ContainsKey(textureName))
				AddTexture(textureName, m_Content.Load<Texture2D>(textureName));

			float width = m_AllTextures[textureName].Width;
			float height = m_AllTextures[textureName].Height;
			return new Vector2(width, height);
		}

		/// <summary>
		/// Same cache-or-load pattern as textures, falling back to the default effect when Load
		/// gives null.
		/// </summary>
		public Effect GetEffectByName(String effectName)
		{
			if (m_AllEffects.ContainsKey(effectName))
				return m_AllEffects[effectName];

			Effect loadedEffect = m_Content.Load<Effect>(effectName);
			if (loadedEffect != null) {
				m_AllEffects.Add(effectName, loadedEffect);
				return loadedEffect;
			}
			return m_DefaultEffect;
		}

		public SpriteFont GetFontByName(String fontName)
		{
			if (m_AllFonts.ContainsKey(fontName))
				return m_AllFonts[fontName];

			SpriteFont loadedFont = m_Content.Load<SpriteFont>(fontName);
			if (loadedFont != null) {
				m_AllFonts.Add(fontName, loadedFont);
				return loadedFont;
			}
			return m_DefaultFont;
		}

		/// <summary>
		/// Insert or replace: an existing name is overwritten. This changes what later
		/// GetTextureByName calls return, but not textures already handed out.
		/// </summary>
		public void AddTexture(String textureName, Texture2D tex)
		{
			if (m_AllTextures.ContainsKey(textureName)) {
				m_AllTextures[textureName] = tex;
				return;
			}
			m_AllTextures.Add(textureName, tex);
		}

		/// <summary>
		/// Same insert-or-replace rule as AddTexture.
		/// </summary>
		public void AddEffect(String effectName, Effect effect)
		{
			if (m_AllEffects.ContainsKey(effectName)) {
				m_AllEffects[effectName] = effect;
				return;
			}
			m_AllEffects.Add(effectName, effect);
		}

		/// <summary>
		/// Same insert-or-replace rule as AddTexture.
		/// </summary>
		public void AddFont(String fontName, SpriteFont font)
		{
			if (m_AllFonts.ContainsKey(fontName)) {
				m_AllFonts[fontName] = font;
				return;
			}
			m_AllFonts.Add(fontName, font);
		}

		#region Getters/Setters/Properties
		public Microsoft.Xna.Framework.Matrix WorldToScreenCoords
		{
			get { return this.m_WorldToScreen; }
		}

		/// <summary>
		/// These six accessors index by proxy ID with no range check, so an ID of NUM_GLOBAL_LIGHTS
		/// or more throws IndexOutOfRangeException.
		/// </summary>
		public void SetGlobalLightPosition(uint id, Vector3 pos)
		{ m_GlobalLightPositions[id] = pos; }
		
		public Vector3 GetGlobalLightPosition(uint id)
		{ return m_GlobalLightPositions[id]; }
		
		/// <summary>
		/// Scales each byte to 0..1 for the shader; for example, (255, 128, 0) becomes (1, 0.502,
		/// 0). Alpha is not stored.
		/// </summary>
		public void SetGlobalLightColor(uint id, Color color)
		{
			m_GlobalLightColors[id].X = color.R / 255f;
			m_GlobalLightColors[id].Y = color.G / 255f;
			m_GlobalLightColors[id].Z = color.B / 255f;
		}
		
		/// <summary>
		/// Rebuilds an opaque Color from the stored floats, so RGB round-trips but any alpha set
		/// earlier comes back as 255.
		/// </summary>
		public Color GetGlobalLightColor(uint id)
		{ return new Color(m_GlobalLightColors[id]); }
		
		public void SetGlobalLightAttenuation(uint id, float atten)
		{ m_GlobalLightAttenuations[id] = atten; }
		
		public float GetGlobalLightAttenuation(uint id)
		{ return m_GlobalLightAttenuations[id]; }
		
		public GlobalLightProxy[] GlobalLights { get { return m_GlobalLights; } }

		/// <summary>
		/// Setting the height rebuilds both matrices at once; 18 units halves the scale to 40
		/// pixels per unit. Particle systems created earlier keep the matrix they were given.
		/// </summary>
		public float WorldCoordHeight { get { return m_WorldCoordHeight; } set { m_WorldCoordHeight = value; ComputeWorldToScreenCoordMatrix(); } }

		/// <summary>
		/// Sorts by ascending ZOrder. Lower values come first in the list and are drawn first by
		/// the Deferred batches, so a higher ZOrder ends up on top.
		/// </summary>
		private static Int32 CompareDrawableZOrder(Drawable x, Drawable y)
		{
			if (x.ZOrder > y.ZOrder) return 1;
			if (x.ZOrder < y.ZOrder) return -1;
			return 0;
		}

		public GraphicsDeviceManager DeviceManager { get { return m_Graphics; } }
		/// <summary>
		/// Acts only on a real change. ComputeRenderToRect then re-fits the 16:9 rect to the new
		/// viewport and resets RenderToPositionOffset and RenderToScale to zero and one.
		/// </summary>
		public bool IsFullScreen
		{
			get { return m_IsFullScreen; }
			set 
			{
				if (m_IsFullScreen != value) {
					m_IsFullScreen = value;
					m_Graphics.ToggleFullScreen();
					ComputeRenderToRect();
				}
			}
		}
		
		public Texture2D DefaultDiffuseMap
		{ get { return m_DefaultDiffuseMap; } }
		public Texture2D DefaultNormalMap
		{ get { return m_DefaultNormalMap; } }
		public Texture2D DefaultGlowMap
		{ get { return m_DefaultGlowMap; } }
		public Effect DefaultEffect
		{ get { return m_DefaultEffect; } }
		public String DefaultLightTextureName
		{ get { return m_DefaultLightTextureName; } }
		public Texture2D DefaultLightTexture
		{ get { return m_DefaultLightTexture; } }
		
		public SpriteFont DefaultSpriteFont
		{ get { return m_DefaultFont; } }
		
		/// <summary>
		/// These properties return the live collections, not copies, so changes made by callers
		/// affect rendering directly.
		/// </summary>
		public Dictionary<uint, TextObject> AllTextObjects
		{ get { return m_AllTextObjects; } }
		
		public Dictionary<uint, LightObject> AllLights
		{ get { return m_AllLightObjects; } }

		public Dictionary<uint, Emitter> AllParticleEmitters 
		{ get { return m_AllParticleEmitters; } }
		
		public Dictionary<uint, Animation> AllAnimations 
		{ get { return m_AllAnimations; } }
		
		public TextLineManager DebugTextWriter
		{ get { return m_DebugTextWriter; } }
		
		public Dictionary<uint, TextLine> DebugTextLines
		{ get { return m_DebugTextWriter.TextLines; } }
		
		/// <summary>
		/// The setters apply at once through UpdateRenderToRect. Both values are reset whenever
		/// ComputeRenderToRect runs, including on fullscreen toggles.
		/// </summary>
		public Vector2 RenderToPositionOffset
		{
			get { return m_RenderToPositionOffset; }
			set { m_RenderToPositionOffset = value; UpdateRenderToRect(); }
		}
		
		public float RenderToScale
		{
			get { return m_RenderToScale; }
			set { m_RenderToScale = value; UpdateRenderToRect(); }
		}
		
		/// <summary>
		/// Converts between world units on a fixed 16 by 9 span centered at the origin and 0..1
		/// texture space with Y flipped; for example, world (4, 2.25) becomes (0.75, 0.25) and
		/// back. The span does not follow WorldCoordHeight.
		/// </summary>
		public Vector2 CrepuscularRayEmissionPosition
		{
			get { return new Vector2((m_CrepRayDirection.X - 0.5f) * 16, -(m_CrepRayDirection.Y - 0.5f) * 9); }
			set
			{
				m_CrepRayDirection = new Vector2((value.X / 16f) + 0.5f, -(value.Y / 9f) + 0.5f);
				// A NaN component from NaN input is replaced by 0, the left or top edge of the
				// texture.
				if (Single.IsNaN(m_CrepRayDirection.X))
					m_CrepRayDirection.X = 0;
				if (Single.IsNaN(m_CrepRayDirection.Y))
					m_CrepRayDirection.Y = 0;
			}
			
		}
		
		#endregion
		
		#region Private Methods
		
		/// <summary>
		/// Sets up small functions that only initialize viewports.
		/// </summary>
		private void InitializeViewportAndRelatedData()
		{
			// Grab fullscreen rez and set the back buffer.
			m_Graphics.PreferredBackBufferWidth = this.m_Graphics.GraphicsDevice.DisplayMode.Width;
			m_Graphics.PreferredBackBufferHeight = this.m_Graphics.GraphicsDevice.DisplayMode.Height;
			// The display-size back buffer is applied first, so the viewport copied below and the
			// one read by ComputeRenderToRect carry the new size.
			m_Graphics.ApplyChanges();
			
			// Copies the device viewport, keeping its position and depth range, then forces
			// 1280x720; the quarter copy halves that to 640x360.
			m_PreferredRezViewport = m_Graphics.GraphicsDevice.Viewport;
			m_PreferredRezViewport.Height = PREFFERRED_RESOLUTION_HEIGHT;
			m_PreferredRezViewport.Width = PREFFERRED_RESOLUTION_WIDTH;

			m_QuarterRezViewport = m_PreferredRezViewport;
			m_QuarterRezViewport.Height /= 2;
			m_QuarterRezViewport.Width /= 2;
			
			// Rectangles matching the two offscreen sizes, used as destinations for full-target
			// draws.
			m_PreferredRect = new Rectangle(0, 0, PREFFERRED_RESOLUTION_WIDTH, PREFFERRED_RESOLUTION_HEIGHT);
			m_QuarterRect = new Rectangle(0, 0, PREFFERRED_RESOLUTION_WIDTH / 2, PREFFERRED_RESOLUTION_HEIGHT / 2);
			
			ComputeRenderToRect();
			
			// Starting from identity keeps the other matrix cells neutral, since
			// ComputeWorldToScreenCoordMatrix writes only scale and translation.
			m_WorldToScreen = Matrix.Identity;
			m_WorldToQuarterScreen = Matrix.Identity;
			m_WorldCoordHeight = DEFAULT_WORLD_HEIGHT;
			ComputeWorldToScreenCoordMatrix();
		}
		
		/// <summary>
		/// Creates every dictionary and the per-layer arrays; each of the DRAW_LAYER_COUNT slots
		/// gets an empty list and a cleared sort flag.
		/// </summary>
		private void BuildObjectCollections()
		{
			m_AllEffects = new Dictionary<String, Effect>();
			m_AllTextures = new Dictionary<String, Texture2D>();
			m_AllFonts = new Dictionary<String, SpriteFont>();
			m_AllAnimations = new Dictionary<uint, Animation>();
			m_AllLightObjects = new Dictionary<uint, LightObject>();
			m_AllTextObjects = new Dictionary<uint, TextObject>();
			m_AllParticleEmitters = new Dictionary<uint, Emitter>();
			m_DrawableLayers = new List<Drawable>[DRAW_LAYER_COUNT];
			m_TextObjectLayers = new List<TextObject>[DRAW_LAYER_COUNT];
			m_ParticleEmitterLayers = new List<Emitter>[DRAW_LAYER_COUNT];
			m_DrawableLayerNeedsSorting = new bool[DRAW_LAYER_COUNT];
			for (int i = 0; i < DRAW_LAYER_COUNT; ++i) {
				m_DrawableLayers[i] = new List<Drawable>();
				m_TextObjectLayers[i] = new List<TextObject>();
				m_ParticleEmitterLayers[i] = new List<Emitter>();
				m_DrawableLayerNeedsSorting[i] = false;
			}
		}
		
		/// <summary>
		/// Loads all shaders and default textures by name and seeds the caches under the same
		/// names, so later lookups with these names hit the cache. Dictionary.Add throws if two
		/// names coincide, for example a defaultTextureName equal to one of the fixed texture
		/// names.
		/// </summary>
		private void LoadDefaultContent()
		{
			m_DefaultEffect = m_Content.Load<Effect>(m_DefaultEffectName);
			m_NormalEffect = m_Content.Load<Effect>(m_NormalEffectName);
			m_GlowEffect = m_Content.Load<Effect>(m_GlowEffectName);
			m_LightEffect = m_Content.Load<Effect>(m_LightEffectName);
			m_GlowProcessEffect = m_Content.Load<Effect>(m_GlowProcessEffectName);
			m_GlobalLightingEffect = m_Content.Load<Effect>(m_GlobalLightingEffectName);
			m_CrepProcessEffect = m_Content.Load<Effect>(m_CrepProcessEffectName);
			m_CrepGenEffect = m_Content.Load<Effect>(m_CrepGenEffectName);
			m_StarEffect = m_Content.Load<Effect>(m_StarEffectName);
			
			m_AllEffects.Add(m_DefaultEffectName, m_DefaultEffect);
			m_AllEffects.Add(m_NormalEffectName, m_NormalEffect);
			m_AllEffects.Add(m_GlowEffectName, m_GlowEffect);
			m_AllEffects.Add(m_LightEffectName, m_LightEffect);
			m_AllEffects.Add(m_GlowProcessEffectName, m_GlowProcessEffect);
			m_AllEffects.Add(m_GlobalLightingEffectName, m_GlobalLightingEffect);
			m_AllEffects.Add(m_CrepProcessEffectName, m_CrepProcessEffect);
			m_AllEffects.Add(m_CrepGenEffectName, m_CrepGenEffect);
			m_AllEffects.Add(m_StarEffectName, m_StarEffect);

			m_DefaultFont = m_Content.Load<SpriteFont>(m_DefaultFontName);
			m_AllFonts.Add(m_DefaultFontName, m_DefaultFont);
			
			m_DefaultDiffuseMap = m_Content.Load<Texture2D>(m_DefaultDiffuseMapName);
			m_DefaultDiffuseMap.Name = m_DefaultDiffuseMapName;
			
			m_DefaultNormalMap = m_Content.Load<Texture2D>(m_DefaultNormalMapName);
			m_DefaultNormalMap.Name = m_DefaultNormalMapName;
			
			m_DefaultGlowMap = m_Content.Load<Texture2D>(m_DefaultGlowMapName);
			m_DefaultGlowMap.Name = m_DefaultGlowMapName;
			
			m_DefaultLightTexture = m_Content.Load<Texture2D>(m_DefaultLightTextureName);
			m_DefaultLightTexture.Name = m_DefaultLightTextureName;

			m_StarMap = m_Content.Load<Texture2D>(m_StarMapName);
			m_StarMap.Name = m_StarMapName;
			m_StarGlowMap = m_Content.Load<Texture2D>(m_StarGlowMapName);
			m_StarGlowMap.Name = m_StarGlowMapName;
			m_StarNoiseMap = m_Content.Load<Texture2D>(m_StarNoiseMapName);
			m_StarNoiseMap.Name = m_StarNoiseMapName;
			m_StarSkyMap = m_Content.Load<Texture2D>(m_StarSkyMapName);
			m_StarSkyMap.Name = m_StarSkyMapName;
			
			m_AllTextures.Add(m_DefaultDiffuseMapName, m_DefaultDiffuseMap);
			m_AllTextures.Add(m_DefaultNormalMapName, m_DefaultNormalMap);
			m_AllTextures.Add(m_DefaultGlowMapName, m_DefaultGlowMap);
			m_AllTextures.Add(m_DefaultLightTextureName, m_DefaultLightTexture);
			m_AllTextures.Add(m_StarMapName, m_StarMap);
			m_AllTextures.Add(m_StarGlowMapName, m_StarGlowMap);
			m_AllTextures.Add(m_StarNoiseMapName, m_StarNoiseMap);
			m_AllTextures.Add(m_StarSkyMapName, m_StarSkyMap);
		}
		
		/// <summary>
		/// Builds NUM_GLOBAL_LIGHTS proxies wired to this instance's accessors. Each slot starts at
		/// position (0, 0, 5), white, with attenuation 0.
		/// </summary>
		private void CreateGlobalLights()
		{
			m_GlobalLights = new GlobalLightProxy[NUM_GLOBAL_LIGHTS];
			m_GlobalLightPositions = new Vector3[NUM_GLOBAL_LIGHTS];
			m_GlobalLightColors = new Vector3[NUM_GLOBAL_LIGHTS];
			m_GlobalLightAttenuations = new Single[NUM_GLOBAL_LIGHTS];
			for (uint i = 0; i < NUM_GLOBAL_LIGHTS; ++i) {
				m_GlobalLights[i] = new GlobalLightProxy();
				m_GlobalLights[i].lightColorGetter = this.GetGlobalLightColor;
				m_GlobalLights[i].lightColorSetter = this.SetGlobalLightColor;
				m_GlobalLights[i].lightPosGetter = this.GetGlobalLightPosition;
				m_GlobalLights[i].lightPosSetter = this.SetGlobalLightPosition;
				m_GlobalLights[i].lightAttenGetter = this.GetGlobalLightAttenuation;
				m_GlobalLights[i].lightAttenSetter = this.SetGlobalLightAttenuation;
				
				m_GlobalLightPositions[i] = Vector3.UnitZ * 5f;
				m_GlobalLightColors[i] = Vector3.One;
				m_GlobalLightAttenuations[i] = 0f;
			}
		}
		
		private void CreateRenderTargets()
		{
			m_NormalTarget = CreateRenderTarget(Graphics.PREFFERRED_RESOLUTION_WIDTH, Graphics.PREFFERRED_RESOLUTION_HEIGHT);
			m_DiffuseTarget = CreateRenderTarget(Graphics.PREFFERRED_RESOLUTION_WIDTH, Graphics.PREFFERRED_RESOLUTION_HEIGHT);
			m_AuxPrefTarget = CreateRenderTarget(Graphics.PREFFERRED_RESOLUTION_WIDTH, Graphics.PREFFERRED_RESOLUTION_HEIGHT);
			m_GlowTarget = CreateRenderTarget(Graphics.PREFFERRED_RESOLUTION_WIDTH / 2, Graphics.PREFFERRED_RESOLUTION_HEIGHT / 2);
			m_CrepTarget = CreateRenderTarget(Graphics.PREFFERRED_RESOLUTION_WIDTH / 2, Graphics.PREFFERRED_RESOLUTION_HEIGHT / 2);
			m_AuxQuarterTarget = CreateRenderTarget(Graphics.PREFFERRED_RESOLUTION_WIDTH / 2, Graphics.PREFFERRED_RESOLUTION_HEIGHT / 2);
		}
		
		/// <summary>
		/// Uses its own sprite batch, separate from m_AuxSpriteBatch, plus the default font, which
		/// must already be loaded.
		/// </summary>
		private void BuildDebugTextWriter()
		{
			m_DebugTextSpriteBatch = new SpriteBatch(m_Graphics.GraphicsDevice);
			m_DebugTextWriter = new TextLineManager(m_DebugTextSpriteBatch, m_DefaultFont);
		}

		/// <summary>
		/// Sends the total milliseconds and the ray source to the shader, then draws the source
		/// over the whole quarter rect with Opaque blending, so the caller's current target
		/// receives the processed rays.
		/// </summary>
		private void ProcessCrepuscularMap(RenderTarget2D sourceTexture)
		{
			// Send shader data.
			m_CrepProcessEffect.Parameters["TimeInc"].SetValue(m_TimeIncrement);
			m_CrepProcessEffect.Parameters["CrepRayDirection"].SetValue(m_CrepRayDirection);
			m_CrepProcessEffect.CurrentTechnique.Passes[0].Apply();
			
			m_AuxSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, null, null, null, m_CrepProcessEffect);
			m_AuxSpriteBatch.Draw(sourceTexture, m_QuarterRect, Color.White);
			m_AuxSpriteBatch.End();
		}

		/// <summary>
		/// Fits a 16:9 rectangle to the full viewport width and centers it vertically. A 1280x1024
		/// viewport gives height 720 and y 152, and a 1920x1080 one gives height 1080 and y 0. A
		/// viewport wider than 16:9, such as 2560x1080, gives height 1440 and y -180.
		/// </summary>
		private void ComputeRenderToRect ()
		{
			// Set up the render-to rect.
			m_ScreenViewport = m_Graphics.GraphicsDevice.Viewport;
			
			if (m_ScreenViewport.Width == 640 && System.Math.Abs(m_ScreenViewport.AspectRatio - 1.33333333f) <= Single.Epsilon)
				IsStandardDefinition = true;

			float aspectRatio = 1.77777778f;
			float height = (float) m_ScreenViewport.Width / aspectRatio;
			float y = (m_ScreenViewport.Height - height) / 2f;
		
			m_RenderToBasePosition = new Vector2(0, y);
			m_RenderToPositionOffset = Vector2.Zero;
			m_RenderToDimensions = new Vector2(m_ScreenViewport.Width, height);
			m_RenderToScale = 1f;
			
			UpdateRenderToRect();
			
			// Written after UpdateRenderToRect with the same values that call just produced, since
			// the offset is zero and the scale is one at this point.
			m_RenderToRect = new Rectangle(0, (int) y, m_ScreenViewport.Width, (int) height);
		}
		#endregion
		
		#region Drawing Methods
		
		private void SetAndClearRenderTarget(RenderTarget2D renderTarget, Color clearColor)
		{
			m_Graphics.GraphicsDevice.SetRenderTarget(renderTarget);
			m_Graphics.GraphicsDevice.Clear(clearColor);
		}
		
		private void SetViewport(Viewport vp)
		{
			m_Graphics.GraphicsDevice.Viewport = vp;
		}

		/// <summary>
		/// Uses the quarter matrix with each drawable's world transform, negating Y so that world
		/// up is screen up. GlowCoefficient scales to alpha (0.5 gives 127), and drawables without
		/// their own glow map use the default one.
		/// </summary>
		private void DrawGlowData(DrawLayerType drawLayer)
		{
			// Render glow maps.
			m_AuxSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, null, null, null, m_GlowEffect, m_WorldToQuarterScreen);
			for (int i = 0; i < m_DrawableLayers[(int)drawLayer].Count; ++i) {
				var curDrawableObj = m_DrawableLayers[(int)drawLayer][i];
				var glowColor = curDrawableObj.GlowColor;
				glowColor.A = (Byte)(curDrawableObj.GlowCoefficient * 255f);
				var glowDraw = curDrawableObj.IsGlowMapped ? curDrawableObj.GlowMap : m_DefaultGlowMap;
				m_AuxSpriteBatch.Draw(glowDraw,
				                      new Vector2(curDrawableObj.Owner.Position.X, -curDrawableObj.Owner.Position.Y),
				                      curDrawableObj.TextureRect,
				                      glowColor,
				                      -curDrawableObj.Owner.Rotation,
				                      curDrawableObj.Center,
				                      new Vector2(curDrawableObj.PreScale.X * curDrawableObj.Owner.Scale.X,curDrawableObj.PreScale.Y * curDrawableObj.Owner.Scale.Y),
				                      curDrawableObj.SpriteReflectionEffects,
				                      curDrawableObj.ZOrder);
			}
			m_AuxSpriteBatch.End();
		}

		/// <summary>
		/// Only drawables with EmitGodRays contribute. A null source rect draws the whole
		/// CrepuscularMap, tinted by CrepuscularColor with alpha from CrepuscularAttenuation (1
		/// gives 255).
		/// </summary>
		private void DrawCrepuscularData(DrawLayerType drawLayer)
		{
			m_AuxSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, null, null, null, m_CrepGenEffect, m_WorldToQuarterScreen);
			for (int i = 0; i < m_DrawableLayers[(int)drawLayer].Count; ++i) {
				var curDrawableObj = m_DrawableLayers[(int)drawLayer][i];
				if (curDrawableObj.EmitGodRays)
				{
					var greyColor = curDrawableObj.CrepuscularColor;
					greyColor.A = (Byte)(curDrawableObj.CrepuscularAttenuation * 255);
					m_AuxSpriteBatch.Draw(curDrawableObj.CrepuscularMap,
					                      new Vector2(curDrawableObj.Owner.Position.X, -curDrawableObj.Owner.Position.Y),
					                      null,
					                      greyColor,
					                      -curDrawableObj.Owner.Rotation,
					                      curDrawableObj.Center,
					                      new Vector2(curDrawableObj.PreScale.X * curDrawableObj.Owner.Scale.X,curDrawableObj.PreScale.Y * curDrawableObj.Owner.Scale.Y),
					                      curDrawableObj.SpriteReflectionEffects,
					                      curDrawableObj.ZOrder);
				}
			}
			m_AuxSpriteBatch.End();
		}

		/// <summary>
		/// Draws every diffuse-mapped drawable in the layer in list order; each drawable's own Draw
		/// handles placement and receives the animation registry.
		/// </summary>
		private void DrawDiffuseData(Effect effect, DrawLayerType drawLayer)
		{
			// Render all diffuse texture information that should receive shadows.
			m_AuxSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, null, null, null, effect, m_WorldToScreen);
			for (int i = 0; i < m_DrawableLayers[(int)drawLayer].Count; ++i)
				if (m_DrawableLayers[(int)drawLayer][i].IsDiffuseMapped) {
					m_DrawableLayers[(int)drawLayer][i].Draw(m_AuxSpriteBatch, m_AllAnimations);
				}
			m_AuxSpriteBatch.End();
		}

		/// <summary>
		/// Draws the lit subset of the game-board layer into the diffuse target before lighting.
		/// The non-lit method below draws the rest after lighting, so each diffuse-mapped
		/// game-board drawable is drawn once per frame.
		/// </summary>
		private void DrawDiffuseDataForLitDrawables(Effect effect, DrawLayerType drawLayer)
		{
			// Render all diffuse texture information that should receive shadows.
			m_AuxSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, null, null, null, effect, m_WorldToScreen);
			for (int i = 0; i < m_DrawableLayers[(int)drawLayer].Count; ++i)
				if (m_DrawableLayers[(int)drawLayer][i].IsDiffuseMapped && m_DrawableLayers[(int)drawLayer][i].IsLit) {
					m_DrawableLayers[(int)drawLayer][i].Draw(m_AuxSpriteBatch, m_AllAnimations);
				}
			m_AuxSpriteBatch.End();
		}

		private void DrawDiffuseDataForNonLitDrawables(Effect effect, DrawLayerType drawLayer)
		{
			m_AuxSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, null, null, null, effect, m_WorldToScreen);
			for (int i = 0; i < m_DrawableLayers[(int)drawLayer].Count; ++i)
				if (m_DrawableLayers[(int)drawLayer][i].IsDiffuseMapped && !m_DrawableLayers[(int)drawLayer][i].IsLit) {
					m_DrawableLayers[(int)drawLayer][i].Draw(m_AuxSpriteBatch, m_AllAnimations);
				}
			m_AuxSpriteBatch.End();
		}

		/// <summary>
		/// Emitters draw themselves, with no batch begun here, in the order they were attached.
		/// </summary>
		private void DrawParticles(DrawLayerType drawLayer)
		{
			for (int i = 0; i < m_ParticleEmitterLayers[(int)drawLayer].Count; ++i)
				m_ParticleEmitterLayers[(int)drawLayer][i].Draw();
		}
		
		/// <summary>
		/// BackToFront sorting lets each text object's ZOrder decide overlap within the batch,
		/// unlike the Deferred drawable passes.
		/// </summary>
		private void DrawText(DrawLayerType drawLayer)
		{
			m_AuxSpriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.NonPremultiplied, null, null, null, null, m_WorldToScreen);
			for (int i = 0; i < m_TextObjectLayers[(int)drawLayer].Count; ++i) {
				m_TextObjectLayers[(int)drawLayer][i].Draw(m_AuxSpriteBatch);
			}
			m_AuxSpriteBatch.End();
		}
		
		/// <summary>
		/// Draws game-board normals only, with Opaque blending, so each sprite replaces what is
		/// below rather than blending with it. The red channel of the tint carries the rotation as
		/// a fraction of a full turn; for example, a rotation of -pi/2 gives 0.25 and red 63.
		/// </summary>
		private void DrawNormalData()
		{
			m_AuxSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, null, null, null, m_NormalEffect, m_WorldToScreen);
			for (int i = 0; i < m_DrawableLayers[(int)DrawLayerType.GameBoardLayer].Count; ++i) {
				var curDrawableObj = m_DrawableLayers[(int)DrawLayerType.GameBoardLayer][i];
				if (curDrawableObj.IsNormalMapped)
				{
					Color bgColor = new Color(0, 0, 0, 0);
					bgColor.R = (byte)(-curDrawableObj.Owner.Rotation / (System.Math.PI * 2) * 255);
					m_AuxSpriteBatch.Draw(curDrawableObj.NormalMap,
					                      new Vector2(curDrawableObj.Owner.Position.X, -curDrawableObj.Owner.Position.Y),
					                      curDrawableObj.TextureRect,
					                      bgColor,
					                      -curDrawableObj.Owner.Rotation,
					                      curDrawableObj.Center,
					                      new Vector2(curDrawableObj.PreScale.X * curDrawableObj.Owner.Scale.X,curDrawableObj.PreScale.Y * curDrawableObj.Owner.Scale.Y),
					                      curDrawableObj.SpriteReflectionEffects,
					                      curDrawableObj.ZOrder);
				}
			}
			m_AuxSpriteBatch.End();
		}
		
		/// <summary>
		/// Stretches a whole target onto rect with the given blend state and no effect or matrix.
		/// </summary>
		private void DrawTarget(RenderTarget2D renderTarget, Rectangle rect, BlendState blend)
		{
			m_AuxSpriteBatch.Begin(SpriteSortMode.Immediate, blend);
			m_AuxSpriteBatch.Draw(renderTarget, rect, Color.White);
			m_AuxSpriteBatch.End();
		}

		/// <summary>
		/// Selects the Glow technique, binds the noise and sky maps and the scroll offset, then
		/// draws the glow map over the quarter rect tinted (0.3, 0.5, 1).
		/// </summary>
		private void GenerateStarGlowData()
		{
			m_StarEffect.CurrentTechnique = m_StarEffect.Techniques["Glow"];

			m_StarEffect.Parameters["NoiseMap"].SetValue(m_StarNoiseMap);
			m_StarEffect.Parameters["TextureOffset"].SetValue(m_StarOffset);
			m_StarEffect.Parameters["SkyMap"].SetValue(m_StarSkyMap);
			m_StarEffect.CurrentTechnique.Passes[0].Apply();

			m_AuxSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, null, null, null, m_StarEffect);
			m_AuxSpriteBatch.Draw(m_StarGlowMap, m_QuarterRect, new Color(0.3f, 0.5f, 1f));
			m_AuxSpriteBatch.End();
		}

		/// <summary>
		/// Uses the Diffuse technique without the noise map. The star map fills the current
		/// viewport bounds, which Draw sets to 1280x720 beforehand.
		/// </summary>
		private void GenerateStarDiffuseData()
		{
			m_StarEffect.CurrentTechnique = m_StarEffect.Techniques["Diffuse"];

			m_StarEffect.Parameters["TextureOffset"].SetValue(m_StarOffset);
			m_StarEffect.Parameters["SkyMap"].SetValue(m_StarSkyMap);
			m_StarEffect.CurrentTechnique.Passes[0].Apply();

			m_AuxSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, null, null, null, m_StarEffect);
			m_AuxSpriteBatch.Draw(m_StarMap, m_Graphics.GraphicsDevice.Viewport.Bounds, Color.White);
			m_AuxSpriteBatch.End();
		}

		/// <summary>
		/// A separable blur in two passes: horizontal from the glow target into AuxQuarterTarget,
		/// then vertical back into the glow target. Texel sizes come from the current viewport,
		/// 1/640 by 1/360 at quarter size. The second target is not cleared because the Opaque draw
		/// over the full bounds overwrites every pixel.
		/// </summary>
		private void BlurGlowMap(float sigma)
		{
			m_Graphics.GraphicsDevice.SetRenderTarget(m_AuxQuarterTarget);
			m_Graphics.GraphicsDevice.Clear(Color.Black);
			var bounds = m_Graphics.GraphicsDevice.Viewport.Bounds;
			
			// Apply horizontal blur.
			m_GlowProcessEffect.CurrentTechnique = m_GlowProcessEffect.Techniques["Horizontal"];
			m_GlowProcessEffect.Parameters["TexelWidth"].SetValue(1f / bounds.Width);
			m_GlowProcessEffect.Parameters["TexelHeight"].SetValue(1f / bounds.Height);
			m_GlowProcessEffect.Parameters["Sigma"].SetValue(sigma);
			m_GlowProcessEffect.CurrentTechnique.Passes[0].Apply();
			m_AuxSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, null, null, null, m_GlowProcessEffect);
			m_AuxSpriteBatch.Draw(m_GlowTarget, bounds, Color.White);
			m_AuxSpriteBatch.End();

			// Apply vertical blur.
			m_Graphics.GraphicsDevice.SetRenderTarget(m_GlowTarget);
			m_GlowProcessEffect.CurrentTechnique = m_GlowProcessEffect.Techniques["Vertical"];
			m_GlowProcessEffect.Parameters["TexelWidth"].SetValue(1f / bounds.Width);
			m_GlowProcessEffect.Parameters["TexelHeight"].SetValue(1f / bounds.Height);
			m_GlowProcessEffect.Parameters["Sigma"].SetValue(sigma);
			m_GlowProcessEffect.CurrentTechnique.Passes[0].Apply();
			m_AuxSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, null, null, null, m_GlowProcessEffect);
			m_AuxSpriteBatch.Draw(m_AuxQuarterTarget, bounds, Color.White);
			m_AuxSpriteBatch.End();
		}
		
		// Global lights are used for directional lighting.
		private void ComputeGlobalLighting()
		{
			// Render all global lighting and normal data.
			m_GlobalLightingEffect.Parameters["NormalMap"].SetValue(m_NormalTarget);
			// WorldToScreenData packs the target size and the pixels per unit; with the defaults
			// it is (1280, 720, 80), because the doubled translation equals the full width and
			// height.
			m_GlobalLightingEffect.Parameters["WorldToScreenData"].SetValue(new Vector3(m_WorldToScreen.M41 * 2, m_WorldToScreen.M42 * 2, m_WorldToScreen.M22));
			// The whole arrays go to the shader every frame, so changes made through the proxies
			// take effect on the next Draw.
			m_GlobalLightingEffect.Parameters["LightPositions"].SetValue(m_GlobalLightPositions);
			m_GlobalLightingEffect.Parameters["LightColors"].SetValue(m_GlobalLightColors);
			m_GlobalLightingEffect.Parameters["LightAttens"].SetValue(m_GlobalLightAttenuations);
			m_GlobalLightingEffect.CurrentTechnique.Passes[0].Apply();
			
			m_AuxSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, null, null, null, m_GlobalLightingEffect);
			m_AuxSpriteBatch.Draw(m_DiffuseTarget, m_PreferredRect, Color.White);
			m_AuxSpriteBatch.End();
		}
		
		// Local lights are used for localized point-style lighting.
		private void DrawLocalLighting()
		{
			// Render all additive lighting onto lightmap.
			m_LightEffect.Parameters["NormalMap"].SetValue(m_NormalTarget);
			m_LightEffect.Parameters["DiffuseMap"].SetValue(m_DiffuseTarget);
			m_LightEffect.Parameters["WorldToScreenData"].SetValue(new Vector3(m_WorldToScreen.M41 * 2, m_WorldToScreen.M42 * 2, m_WorldToScreen.M22));
			m_LightEffect.Parameters["ScaleMax"].SetValue(LightObject.MAX_LIGHT_SCALE);
			m_LightEffect.CurrentTechnique.Passes[0].Apply();
			
			// Additive blending sums overlapping lights. Each light's data travels packed into its
			// tint color.
			m_AuxSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Additive, null, null, null, m_LightEffect, m_WorldToScreen);
			
			Vector2 lightPosition;
			float lightScale;
			Color posColor;
			// 1/16 maps the 16-unit world width to 0..1. With the +0.5 centering, an X of 4 gives
			// 0.75 and red 191; the same scale is used for Y and Z.
			float invPos = 1f/16f;
				
			foreach (var lightObj in m_AllLightObjects) {
				posColor = new Color(0, 0, 0, 0);
				lightPosition = lightObj.Value.ComputePosition();
				lightScale = lightObj.Value.ComputeScale();
				posColor.R = (Byte) (((lightPosition.X * invPos) + 0.5f) * 255);
				posColor.G = (Byte) (((lightPosition.Y * invPos) + 0.5f) * 255);
				posColor.B = (Byte) (((lightObj.Value.Z * invPos) + 0.5f) * 255);
				// The top two alpha bits hold the attenuation times three, truncated: 1 gives 3
				// and alpha 192, while 0.5 gives 1 and alpha 64.
				posColor.A = (Byte)((Byte)(lightObj.Value.Attenuation * 3) << 6);
				// The low six bits hold lightScale / 5 scaled to 0..63, so a scale of 5 (the
				// ScaleMax sent to the shader) gives 63 and a scale of 2.5 gives 31. ComputeScale
				// clamps to 5, so the scale never spills into the attenuation bits.
				posColor.A |= (Byte)((lightScale / LightObject.MAX_LIGHT_SCALE) * 63);
				
				
				// Light textures are placed in world space with Y negated and layer depth Z / 8;
				// for example, Z 1 gives 0.125.
				m_AuxSpriteBatch.Draw(lightObj.Value.Texture,
				                      new Vector2(lightPosition.X, -lightPosition.Y),
				                      lightObj.Value.TextureRect, 
				                      posColor,
				                      0,
				                      lightObj.Value.Center,
				                      lightObj.Value.PreScale * lightScale,
				                      SpriteEffects.None,
				                      lightObj.Value.Z / 8f);
			}
			m_AuxSpriteBatch.End();
		}
		#endregion
		
		#region Event Handlers
		/// <summary>
		/// Wires the drawable's callbacks and resets it to defaults: default maps, glow coefficient
		/// 0, no rays, no normal map, and the full default-texture rect. It is appended to its
		/// layer without flagging a sort, so it stays last in that layer until something flags the
		/// layer.
		/// </summary>
		private void OnNewDrawable(Drawable component)
		{
			using (new Profiler.TimedBlock("OnNewDrawable"))
			{
				component.animationVerificationDelegate = this.HasAnimation;
				component.sortZOrderDelegate = this.FlagDrawLayerForSorting;
				component.getTextureDelegate = this.GetTextureByName;
				component.SpriteReflectionEffects = SpriteEffects.None;
				component.DiffuseMap = m_DefaultDiffuseMap;
				component.NormalMap = m_DefaultNormalMap;
				component.GlowMap = m_DefaultGlowMap;
				component.CrepuscularMap = m_DefaultGlowMap;
				component.CrepuscularColor = Color.White;
				component.CrepuscularAttenuation = 0;
				component.EmitGodRays = false;
				component.GlowCoefficient = 0f;
				component.IsGlowMapped = true;
				component.IsNormalMapped = false;
				component.IsDiffuseMapped = true;
				component.TextureRect = new Rectangle(0, 0, m_DefaultDiffuseMap.Width, m_DefaultDiffuseMap.Height);
				m_DrawableLayers[(int)component.DrawLayer].Add(component);
			}
		}

		/// <summary>
		/// Removes the drawable by reference from the list for its current DrawLayer; drawables
		/// have no dictionary entry.
		/// </summary>
		private void OnDeadDrawable(Drawable component)
		{
			m_DrawableLayers[(int)component.DrawLayer].Remove(component);
		}
		
		// Named based on use as an on delegate for TextObject's callback.
		private void OnNewTextObject(TextObject component)
		{
			// Defaults are the default font, empty text, white, middle-center justification and
			// ZOrder 0. Registering under OwnerId throws if that owner already has a text object.
			component.getFontDelegate = this.GetFontByName;
			component.FontName = m_DefaultFontName;
			component.Text = "";
			component.TextColor = Color.White;
			component.SpriteEffect = SpriteEffects.None;
			component.ZOrder = 0f;
			component.Justification = TextObject.JustificationType.MiddleCenter;
			m_TextObjectLayers[(int)component.DrawLayer].Add(component);
			m_AllTextObjects.Add(component.OwnerId, component);
		}

		private void OnDeadTextObject(TextObject component)
		{
			m_TextObjectLayers[(int)component.DrawLayer].Remove(component);
			m_AllTextObjects.Remove(component.OwnerId);
		}
		
		// Named based on use as an on delegate for LightObject's callback.
		private void OnNewLightObject(LightObject component)
		{
			// Lights get texture callbacks, the default light texture, Z 1 and attenuation 1
			// before registration. They are not layered; DrawLocalLighting draws all of them.
			component.addTextureDelegate = this.AddTexture;
			component.getTextureDelegate = this.GetTextureByName;
			component.Texture = m_DefaultLightTexture;
			component.Z = 1f;
			component.Attenuation = 1f;
			m_AllLightObjects.Add(component.OwnerId, component);
		}
		
		/// <summary>
		/// Builds the emitter's particle system with a copy of the current world matrix, since
		/// Matrix is a struct, so later WorldCoordHeight changes do not reach it. The emitter
		/// starts at its owner's position and is added to its layer and to the registry.
		/// </summary>
		private void OnNewParticleEmitter (Emitter component)
		{
			using (new Profiler.TimedBlock("OnNewParticleEmitter"))
			{
				// Physical system data.
				ParticleSystem particles;
				using (new Profiler.TimedBlock("ONPE.InitializeData"))
					particles = new ParticleSystem(m_Graphics.GraphicsDevice,
					                               m_Content,
					                               m_WorldToScreen,
					                               component.SystemSettings);
				
				using (new Profiler.TimedBlock("ONPE.component.Initialize"))
					component.Initialize(particles, 10, component.Owner.Position);
		        
				using (new Profiler.TimedBlock("ONPE.addToLayer"))
					m_ParticleEmitterLayers[(int)component.DrawLayer].Add(component);
				
				using (new Profiler.TimedBlock("ONPE.addToGlobalList"))
					m_AllParticleEmitters.Add(component.OwnerId, component);
			}
		}

		/// <summary>
		/// Mirrors the attach handler, using the current DrawLayer and OwnerId.
		/// </summary>
		private void OnDeadParticleEmitter(Emitter component)
		{
			m_ParticleEmitterLayers[(int)component.DrawLayer].Remove(component);
			m_AllParticleEmitters.Remove(component.OwnerId);
		}
		
		private void OnDeadLightObject(LightObject component)
		{
			m_AllLightObjects.Remove(component.OwnerId);
		}
		
		#endregion
		
		#region Private Methods
		
		/// <summary>
		/// With height 9, full size gets 720 / 9 = 80 pixels per unit and center (640, 360), and
		/// quarter size gets 720 / 18 = 40 and center (320, 180). Y is not flipped here; the draw
		/// calls negate world Y instead.
		/// </summary>
		private void ComputeWorldToScreenCoordMatrix()
		{
			// World coordinates to screen coordinates.
			var xShift = Graphics.PREFFERRED_RESOLUTION_WIDTH / 2f;
			var yShift = Graphics.PREFFERRED_RESOLUTION_HEIGHT / 2f;
			var coordConv = Graphics.PREFFERRED_RESOLUTION_HEIGHT / m_WorldCoordHeight;
			
			m_WorldToScreen.M11 = coordConv;
			m_WorldToScreen.M22 = coordConv;
			m_WorldToScreen.M41 = xShift;
			m_WorldToScreen.M42 = yShift;
			
			xShift = Graphics.PREFFERRED_RESOLUTION_WIDTH / 4f;
			yShift = Graphics.PREFFERRED_RESOLUTION_HEIGHT / 4f;
			coordConv = Graphics.PREFFERRED_RESOLUTION_HEIGHT / (2 * m_WorldCoordHeight);
			
			m_WorldToQuarterScreen.M11 = coordConv;
			m_WorldToQuarterScreen.M22 = coordConv;
			m_WorldToQuarterScreen.M41 = xShift;
			m_WorldToQuarterScreen.M42 = yShift;
		}

		/// <summary>
		/// Each target matches the back buffer's color and depth formats and has no mipmaps; its
		/// contents are not kept across target switches.
		/// </summary>
		private RenderTarget2D CreateRenderTarget(Int32 width, Int32 height)
		{
			return new RenderTarget2D(
				m_Graphics.GraphicsDevice,
				width,
				height,
				false,
				m_Graphics.GraphicsDevice.PresentationParameters.BackBufferFormat,
				m_Graphics.GraphicsDevice.PresentationParameters.DepthStencilFormat,
				0, // no multisampling: MonoGame makes a count of 1 a multisampled target
				RenderTargetUsage.DiscardContents
			);
		}
		
		/// <summary>
		/// Applies the current offset and scale to position and dimensions in order to get
		/// the final RenderToRect.
		/// </summary>
		private void UpdateRenderToRect()
		{
			// The offset moves the rect, and the scale resizes it from the top-left corner. Base
			// (0, 152) at 1280x720 with scale 0.5 and offset (100, 0) gives (100, 152, 640, 360).
			m_RenderToRect = new Rectangle(
				(Int32)(m_RenderToBasePosition.X + m_RenderToPositionOffset.X),
				(Int32)(m_RenderToBasePosition.Y + m_RenderToPositionOffset.Y),
				(Int32)(m_RenderToDimensions.X * m_RenderToScale),
				(Int32)(m_RenderToDimensions.Y * m_RenderToScale)
			);
		}
		#endregion
		
		/// <summary>
		/// Given to drawables as sortZOrderDelegate. It only sets a flag; the sort happens at the
		/// start of the next Draw.
		/// </summary>
		public void FlagDrawLayerForSorting(DrawLayerType drawLayer)
		{
			m_DrawableLayerNeedsSorting[(Int32)drawLayer] = true;
		}

		// Viewport and related wrappers.
		private Rectangle m_PreferredRect;
		private Rectangle m_QuarterRect;
		private Rectangle m_RenderToRect;
		private Viewport m_ScreenViewport;
		private Viewport m_PreferredRezViewport;
		private Viewport m_QuarterRezViewport;
		
		// Names accessed Re: references.
		private Dictionary<String, Texture2D> m_AllTextures;
		private Dictionary<String, SpriteFont> m_AllFonts;
		private Dictionary<String, Effect> m_AllEffects;
		
		private RenderTarget2D m_CrepTarget;
		private Effect m_CrepProcessEffect;
		private String m_CrepProcessEffectName;
		private Effect m_CrepGenEffect;
		private String m_CrepGenEffectName;

		// Star map values.
		private String m_StarMapName;
		private String m_StarGlowMapName;
		private String m_StarNoiseMapName;
		private String m_StarSkyMapName;
		private Texture2D m_StarMap;
		private Texture2D m_StarGlowMap;
		private Texture2D m_StarNoiseMap;
		private Texture2D m_StarSkyMap;
		private String m_StarEffectName;
		private Effect m_StarEffect;
		/// <summary>
		/// Scroll offset for the star textures, grown along X in Update and sent to both star
		/// techniques.
		/// </summary>
		private Vector2 m_StarOffset;
		private float m_StarOffsetRate;
		private float m_TimeIncrement;
		
	}
} //Namespace.
