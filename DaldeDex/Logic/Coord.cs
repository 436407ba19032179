/*
 * Integer 2D grid coordinate with y pointing up. It converts to and from Vector2 and to and from
 * Block.Direction unit steps. It also supports componentwise arithmetic, a dot product and
 * quarter-turn rotation.
 */
using System;
using System.Globalization;
using Microsoft.Xna.Framework;

using DaldeDex.Logic;


namespace DaldeDex.Logic
{
    public struct Coord : IEquatable<Coord>
    {
        public override string ToString()
        {
            // Invariant culture keeps the text the same on every locale, e.g. "(3,-2)".
            return String.Format(CultureInfo.InvariantCulture, "({0},{1})", x, y);
        }

#region Members
        public int x;
        public int y;
#endregion Members
#region Constructors
        public Coord(int _x, int _y) { x = _x; y = _y; }

        /// <summary>
        /// Casting truncates toward zero, so (1.9, -1.9) becomes (1, -1).
        /// </summary>
        public Coord(Vector2 vec) { x = (int)vec.X; y = (int)vec.Y; }

		public Coord(Block.Direction dir)
		{
			switch( dir )
			{
				case (Block.Direction.Right):
				{
					x = 1;
					y = 0;
				} break;
				
				case (Block.Direction.Up):
				{
					x = 0;
					y = 1;
				} break;
				
				case (Block.Direction.Left):
				{
					x = -1;
					y = 0;
				} break;
				
				case (Block.Direction.Down):
				{
					x = 0;
					y = -1;
				} break;
				
				// Any direction not listed, such as NAD, yields Zero.
				default:
				{
					x = y = 0;
				} break;
			}
		}
#endregion Constructors

#region Unary and Binary Operators
        static public Coord operator +(Coord l, Coord r) { return new Coord(l.x + r.x, l.y + r.y); }
        static public Coord operator -(Coord l, Coord r) { return new Coord(l.x - r.x, l.y - r.y); }
        /// <summary>
        /// Scalar multiplication is defined with the int on either side, so 2 * c and c * 2 both
        /// work.
        /// </summary>
        static public Coord operator *(int mult, Coord r) { return new Coord(mult * r.x, mult * r.y); }
        static public Coord operator *(Coord l, int mult) { return new Coord(mult * l.x, mult * l.y); }

        static public explicit operator Vector2(Coord c) { return new Vector2(c.x, c.y); }
		
		/// <summary>
		/// Only the four unit steps map back to a direction, which mirrors the
		/// Coord(Block.Direction) constructor. Anything else, such as (2,0) or Zero, gives NAD.
		/// </summary>
		static public explicit operator Block.Direction(Coord c)
		{
			if (c.x == 1 && c.y == 0)
				return Block.Direction.Right;
			if (c.x == -1 && c.y == 0)
				return Block.Direction.Left;
			if (c.x == 0 && c.y == 1)
				return Block.Direction.Up;			
			if (c.x == 0 && c.y == -1)
				return Block.Direction.Down;
			return Block.Direction.NAD;
		}
		
        public Int32 Dot(Coord r)
        {
            return (this.x * r.x + this.y * r.y);
        }
#endregion Unary and Binary Operators

#region Constants

		public static Coord Zero { get { return new Coord(0 ,0); } } 
	
		public static Coord One { get { return new Coord(1, 1); } } 

		public static Coord UnitX { get { return new Coord(1, 0); } } 

		public static Coord UnitY { get { return new Coord(0, 1); } } 

#endregion Constants

		/// <summary>
		/// Treats Right as unrotated and turns counterclockwise a quarter turn per step. For
		/// example, (1,0) rotated by Up gives (0,1), and rotated by Down gives (0,-1).
		/// </summary>
		public Coord Rotate(Block.Direction orient)
		{
			switch( orient )
			{
				case (Block.Direction.Right):
					return this;
					
				case (Block.Direction.Up):
					return new Coord(-y, x);

				case (Block.Direction.Left):
					return new Coord(-x, -y);

				case (Block.Direction.Down):
					return new Coord(y, -x);
			}
			
			// Directions without a case, such as NAD, leave the coordinate unchanged.
			return this;
		}
		
        public bool Equals(Coord other)
        {
            return (x == other.x && y == other.y);
        }
    }
}
