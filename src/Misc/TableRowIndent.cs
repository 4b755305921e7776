using System;

namespace BeldaTra.Misc
{
	/// <summary>
	/// This class stores index path and indent level information for cells on a particular table row.
	/// </summary>
	public class TableRowIndent
	{
		/// <summary>
		/// Creates a new instance of the TableRowIndent
		/// </summary>
		/// <param name="index">Index.</param>
		/// <param name="level">Level.</param>
		public TableRowIndent (int index, int level)
		{
			// Both values are fixed at construction; the setters are private.
			Index = index;
			IndentLevel = level;
		}

		/// <summary>
		/// Gets the index.
		/// </summary>
		/// <value>The index.</value>
		public int Index
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the indent level.
		/// </summary>
		/// <value>The indent level.</value>
		public int IndentLevel
		{
			get;
			private set;
		}
	}
}
