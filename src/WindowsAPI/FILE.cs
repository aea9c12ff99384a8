/*
 * Provides typed file share, flag and attribute bit sets plus FlagAttribute, which packs a flag
 * set and an attribute set into one 32-bit Value. Every FLAG bit lies at 0x00100000 or above and
 * every ATTRIBUTE bit at 0x00020000 or below, so combining the two never overlaps.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowsAPI
{
    public static class FILE
    {
        /// <summary>
        /// Never assigned, so it keeps the default Value of zero.
        /// </summary>
        public static readonly FILE.FlagAttribute	FA;

        [StructLayoutAttribute(LayoutKind.Explicit)]
        public struct FlagAttribute
        {
            #region Data

            /// <summary>
            /// All three fields share offset 0, so writing value_f or value_a replaces Value
            /// entirely.
            /// </summary>
            [FieldOffsetAttribute( 0)]	public	readonly uint			Value;
            [FieldOffsetAttribute( 0)]	private			FILE.FLAG		value_f;
            [FieldOffsetAttribute( 0)]	private			FILE.ATTRIBUTE	value_a;

            #endregion


            /// <summary>
            /// Assigning a zeroed instance first gives the overlapping private fields a definite
            /// value before the readonly Value is set.
            /// </summary>
            public FlagAttribute( uint value)					{ this=new FILE.FlagAttribute(); Value = value; }
            public FlagAttribute( FILE.FLAG f, FILE.ATTRIBUTE a){ this=new FILE.FlagAttribute(); Value = (uint)f | (uint)a; }


            /// <summary>
            /// Each conversion starts from a zeroed struct, so FLAG.OVERLAPPED converts to Value
            /// 0x40000000 with no attribute bits.
            /// </summary>
            public static implicit operator FILE.FlagAttribute( FILE.FLAG f)
                { FILE.FlagAttribute tmp = new FILE.FlagAttribute(); tmp.value_f = f; return tmp; }
            public static implicit operator FILE.FlagAttribute( FILE.ATTRIBUTE a)
                { FILE.FlagAttribute tmp = new FILE.FlagAttribute(); tmp.value_a = a; return tmp; }
            public static implicit operator FILE.FlagAttribute( uint dw){ return new FILE.FlagAttribute( dw); }
            public static implicit operator FILE.FlagAttribute( int  i) { return new FILE.FlagAttribute( (uint)i); }

            /// <summary>
            /// fa.value_f reads all of fa's bits, attributes included: a FlagAttribute holding
            /// ATTRIBUTE.NORMAL (0x80) combined with FLAG.OVERLAPPED gives 0x40000080.
            /// </summary>
            public  static FILE.FlagAttribute operator|( FILE.FlagAttribute fa, FILE.FLAG f)
                { FILE.FlagAttribute tmp = new FILE.FlagAttribute(); tmp.value_f = fa.value_f | f; return tmp; }
            public  static FILE.FlagAttribute operator|( FILE.FLAG f, FILE.FlagAttribute fa)
                { FILE.FlagAttribute tmp = new FILE.FlagAttribute(); tmp.value_f = fa.value_f | f; return tmp; }
            /// <summary>
            /// This OR also covers the whole value, so flag bits already in fa survive.
            /// </summary>
            public  static FILE.FlagAttribute operator|( FILE.FlagAttribute fa, FILE.ATTRIBUTE att)
                { FILE.FlagAttribute tmp = new FILE.FlagAttribute(); tmp.value_a = fa.value_a | att; return tmp; }
            public  static FILE.FlagAttribute operator|( FILE.ATTRIBUTE att, FILE.FlagAttribute fa)
                { FILE.FlagAttribute tmp = new FILE.FlagAttribute(); tmp.value_a = fa.value_a | att; return tmp; }
        }

        [Flags] public enum SHARE : uint
		{
			None	= 0,
			READ	= 0x00000001,
			WRITE	= 0x00000002,
			DELETE	= 0x00000004,
			All		= (READ|WRITE|DELETE)
		};

        [Flags] public enum FLAG : uint
		{
			BACKUP_SEMANTICS		= 0x02000000,
			DELETE_ON_CLOSE			= 0x04000000,
			NO_BUFFERING			= 0x20000000,
			/// <summary>
			/// OPEN_NO_RECALL is 0x00100000, the lowest flag bit.
			/// </summary>
			OPEN_NO_RECALL			= 0x00100000,
			OPEN_REPARSE_POINT		= 0x00200000,
			OVERLAPPED				= 0x40000000,
			POSIX_SEMANTICS			= 0x01000000,
			RANDOM_ACCESS			= 0x10000000,
			SESSION_AWARE			= 0x00800000,
			SEQUENTIAL_SCAN			= 0x08000000,
			WRITE_THROUGH			= 0x80000000
		};

        [Flags] public enum ATTRIBUTE : uint
		{
			ARCHIVE					= 0x00000020,
			COMPRESSED				= 0x00000800,
			DEVICE					= 0x00000040,
			DIRECTORY				= 0x00000010,
			ENCRYPTED				= 0x00004000,
			HIDDEN					= 0x00000002,
			INTEGRITY_STREAM		= 0x00008000,
			NORMAL					= 0x00000080,
			NOT_CONTENT_INDEXED		= 0x00002000,
			NO_SCRUB_DATA			= 0x00020000,
			OFFLINE					= 0x00001000,
			READONLY				= 0x00000001,
			REPARSE_POINT			= 0x00000400,
			SPARSE_FILE				= 0x00000200,
			SYSTEM					= 0x00000004,
			TEMPORARY				= 0x00000100,
			VIRTUAL					= 0x00010000
		};
    }
}
