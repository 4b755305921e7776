using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BeldaTra.Twitter
{
	/// <summary>
	/// A simple representation of a textual element of a tweet.
	/// </summary>
	public class Entity
	{
		/// <summary>
		/// Instantiates a new entity.
		/// </summary>
		/// <param name="start">start index of the entity</param>
		/// <param name="end">end index of the entity</param>
		/// <param name="value">targeted value</param>
		/// <param name="listSlug">list slug for type EntityType.List</param>
		/// <param name="type">entity type</param>
        public Entity(int start, int end, string value, String listSlug, EntityType type)
        {
            this.Start = start;
            this.End = end;
            this.Value = value;
			this.ListSlug = listSlug;
			this.Type = type;
        }

		/// <summary>
		/// The start index of the entity contained within its parent text.
		/// </summary>
        public int Start { get; internal set; }
		
		/// <summary>
		/// The end index of the entity contained within its parent text.
		/// </summary>
		public int End { get; internal set; }

		/// <summary>
		/// The textual value of the entity.
		/// <para>
		/// Examples:
		/// For a HashTag, it would be the text after the octothorp; 
		/// for a Mention, it would be the contained screen-name.
		/// </para>
		/// </summary>
		public string Value { get; internal set; }

		/// <summary>
		/// For List types only, the slug of the list.
		/// </summary>
		public string ListSlug { get; internal set; }

		/// <summary>
		/// For URL types only, the display URL that will appear in the interface.
		/// </summary>
		public string DisplayURL { get; set; }

		/// <summary>
		/// For URL types only, the expanded URL that will be linked to.
		/// </summary>
		public string ExpandedURL { get; set; }

		/// <summary>
		/// The type of text entity.
		/// </summary>
		public EntityType Type { get; internal set; }

		/// <summary>
		/// Determines whether some other Entity is equal to this one.
		/// <para>
		/// Equal is defined as having the same start and end indices, the same Value, and the same Type.
		/// </para>
		/// </summary>
		/// <param name="obj">the second Entity</param>
		/// <returns>true if the two are equal, false otherwise</returns>
		public override bool Equals(Object obj)
		{
			// Reference equality is checked first as a shortcut.
			if (this == obj) return true;
			if (!(obj is Entity)) return false;
			Entity e = (Entity) obj;
			// ListSlug, DisplayURL and ExpandedURL are ignored, so entities that differ only in
			// those fields are equal.
			if (this.Type.Equals(e.Type) && this.Start == e.Start && this.End == e.End
				&& this.Value.Equals(e.Value))
			{
				return true;
			} 
			else 
			{
				return false;
			}
		}

		/// <summary>
		/// Returns a hashcode based on the entity's value, start index, end index, and type.
		/// </summary>
		/// <returns>A usable hash code</returns>
		public override int GetHashCode()
		{
			// Uses exactly the fields that Equals compares, so equal entities always produce equal
			// hash codes.
			return this.Type.GetHashCode() + this.Value.GetHashCode() + this.Start + this.End;
		}

		/// <summary>
		/// Returns a friendly string representation of the entity.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// For example, value "tag", type HashTag, start 4 and end 8 give "tag(HashTag) [4,8]".
			return this.Value + "(" + this.Type + ") [" + this.Start + "," + this.End + "]";
		}

		/// <summary>
		/// Constructor for basic entities.
		/// </summary>
		/// <param name="start">start index of the entity</param>
		/// <param name="end">end index of the entity</param>
		/// <param name="value">targeted value</param>
		/// <param name="type">entity type</param>
		public Entity(int start, int end, string value, EntityType type) : this(start, end, value, null, type)
		{
		}

		/// <summary>
		/// Constructor for regular expression usage
		/// </summary>
		/// <param name="matcher">the actual match result</param>
		/// <param name="type">entity type</param>
		/// <param name="groupNumber">group to query for indices and value</param>
		public Entity(Match matcher, EntityType type, int groupNumber) : this(matcher, type, groupNumber, -1)
		{
			
		}

		/// <summary>
		/// Constructor for regular expression usage with a start offset.
		/// </summary>
		/// <param name="matcher">the actual match result</param>
		/// <param name="type">entity type</param>
		/// <param name="groupNumber">group to query for indices and value</param>
		/// <param name="startOffset">start offset addition for match</param>
		public Entity(Match matcher, EntityType type, int groupNumber, int startOffset) : this(matcher.Groups[groupNumber].Index + startOffset, matcher.Groups[groupNumber].Index + matcher.Groups[groupNumber].Length, matcher.Groups[groupNumber].Value, type)
		{
		}
	}


}
