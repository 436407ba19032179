/*
 * Holds an ordered list of block entity ids under an id taken from a static counter that starts at
 * 1 and advances once per construction. ToString resolves each id through Block.FromId and joins
 * the blocks' own text inside braces, as in {a,b}.
 */
namespace DaldeDex.Logic
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using DaldeDex.Graphics.Particles;
    using Microsoft.Xna.Framework;

    public class Path
    {
        static private uint s_NextPathId = 1;

        public List<uint> Blocks = null;
        public uint Id
        {
            get;
            private set;
        }

        public Path()
        {
            this.Blocks = new List<uint>();
            this.Id = s_NextPathId;
            ++s_NextPathId;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append(string.Join(",", Blocks.Select(b => { return Block.FromId(b).ToString(); }).ToArray()));
            sb.Append("}");
            return sb.ToString();
        }
    }
}
