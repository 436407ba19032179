/*
 * Draws a ring of 64 glowing chords as a timed action: the ring grows from a start to a stop
 * radius and fades out as t advances. Segment arrays sit in a static freelist that every instance
 * shares. Init takes an array from it, building unit-circle segments only when the pool is empty.
 * Update places and scales the segments, and ShutDown hides them and returns the array, so Init
 * must run first.
 */
using System;
using System.Collections.Generic;
using DaldeDex.Graphics;
using Microsoft.Xna.Framework;
using DaldeDex;

namespace Annecto.CursedBlocks
{
	class GrowingGlowyCircle : DaldeDex.Action
	{
		const int NUM_VERTS = 64;
		const float LINE_WIDTH = 0.125f;

		Vector2 m_Center;
		float m_StartRadius;
		float m_StopRadius;
		Color m_Color;
		float m_Z;
		Interpolation m_RadiusInterp;
		Interpolation m_FadeInterp;

		LineSegment[] m_LineSegs;

		struct LineSegment
		{
			public uint Id;
			public Vector2 LocalPosition;
			public float LocalScale;
		}

		/// <summary>
		/// Pooled entities are only hidden, never killed, so a later circle reuses them instead of
		/// creating 64 new ones.
		/// </summary>
		static List<LineSegment[]> m_Freelist = new List<LineSegment[]>();
		static LineSegment[] AcquireLineSegs()
		{
			if (m_Freelist.Count > 0)
			{
				LineSegment[] pack = m_Freelist[m_Freelist.Count - 1];
				m_Freelist.RemoveAt(m_Freelist.Count - 1);
				return pack;
			}

			LineSegment[] segs = new LineSegment[NUM_VERTS];
			for (int i = 0; i < NUM_VERTS; ++i)
			{
				float angle0 = i * (float)Math.PI * 2f / NUM_VERTS;
				Vector2 p0 = new Vector2((float)Math.Cos(angle0), (float)Math.Sin(angle0));

				// The modulo closes the ring: for i = 63 the end angle wraps to 0, so the last
				// chord ends where the first begins.
				float angle1 = ((i + 1) % NUM_VERTS) * (float)Math.PI * 2f / NUM_VERTS;
				Vector2 p1 = new Vector2((float)Math.Cos(angle1), (float)Math.Sin(angle1));

				uint id = Gameplay.CreateGlowyLineSegment(p0, p1, 0f, Color.Black, LINE_WIDTH);
				// Position and X scale are captured at unit radius so Update can multiply them by
				// the radius; radius 3 gives three times the offset and length.
				LineSegment seg = new LineSegment { Id = id, LocalPosition = Entity.Find(id).Position, LocalScale = Entity.Find(id).Scale.X };
				segs[i] = seg;

				// Segments stay hidden until the circle is used
				Entity.Find(id).Drawable.Alpha = 0f;
				Entity.Find(id).Drawable.GlowCoefficient = 0f;
			}
			return segs;
		}
		static void ReleaseLineSegs(ref LineSegment[] segs)
		{
			m_Freelist.Add(segs);
			// Clears the caller's field so this instance no longer holds an array another circle
			// may take.
			segs = null;
		}


		public GrowingGlowyCircle(Vector2 center, float r0, float r1, float z, Color color, double fadeExponent)
		{
			m_Center = center;
			m_StartRadius = r0;
			m_StopRadius = r1;
			m_Z = z;
			m_Color = color;
			m_RadiusInterp = new DaldeDex.Control.SmoothStep();
			m_FadeInterp = new DaldeDex.Control.PowerCurve(fadeExponent);
		}

		public override void Init()
		{
			m_LineSegs = AcquireLineSegs();
			for (int i = 0; i < m_LineSegs.Length; ++i)
			{
				var entity = Entity.Find(m_LineSegs[i].Id);
				if (entity != null)
				{
					entity.Drawable.GlowColor = m_Color;
					entity.Drawable.ModulationColor = m_Color;
					entity.Drawable.Alpha = 0f;
					entity.Drawable.GlowCoefficient = 0f;
					entity.Drawable.ZOrder = m_Z;
				}
			}
		}

		public override void Update(double t)
		{
			float radius = MathHelper.Lerp(m_StartRadius, m_StopRadius, (float)m_RadiusInterp.Evaluate(t));
			// At a fade value of 0.5, alpha is 0.5, giving glow 0.5 and drawable alpha 0.225; the
			// 0.45 factor keeps alpha below glow.
			float alpha = MathHelper.Lerp(1f, 0f, (float)m_FadeInterp.Evaluate(t));

			for (int i = 0; i < m_LineSegs.Length; ++i)
			{
				var entity = Entity.Find(m_LineSegs[i].Id);
				if (entity != null)
				{
					// Fade according to alpha param
					entity.Drawable.GlowCoefficient = alpha;
					entity.Drawable.Alpha = alpha*0.45f;
					// Scale according to radius param
					entity.Position = m_Center + radius * m_LineSegs[i].LocalPosition;
					// Only X follows the radius, so chords lengthen while their width in Y stays
					// fixed.
					entity.Scale = new Vector2(radius * m_LineSegs[i].LocalScale, entity.Scale.Y);
				}
			}
		}

		public override void ShutDown()
		{
			// Ensure entities disappear when past their lifetime
			for (int i = 0; i < m_LineSegs.Length; ++i)
			{
				var entity = Entity.Find(m_LineSegs[i].Id);
				if (entity != null)
				{
					entity.Drawable.GlowCoefficient = 0f;
					entity.Drawable.Alpha = 0f;
				}
			}
			// Return line segs to freelist
			ReleaseLineSegs(ref m_LineSegs);
		}
		public override bool RequiresSubject { get { return false; } }
		public override string Name { get { return "GrowingGlowyCircle"; } }
	}
}
