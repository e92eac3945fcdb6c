/*
 * Two mutable holders keep integer settings alongside Revit element ids, strings and
 * case-insensitive maps from names to integers. Each integer is read and written through a pair of
 * same-named methods: the parameterless overload returns it, and the one-argument overload
 * replaces it. Collections are created once and handed out as the live instances, so callers fill
 * and edit them directly.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Alignment
{
	public class ElementSet2
	{
		private int width;

		private int height;

		private int depth;

		private int offset;

		private int priority;

		private int revision;

		private int start;

		private readonly List<ElementId> elementIds = new List<ElementId>();

		private readonly List<string> names = new List<string>();

		/// <summary>
		/// Keys compare ordinally ignoring case, so "Wall" and "WALL" reach the same entry, and
		/// adding both throws because Dictionary.Add rejects duplicate keys.
		/// </summary>
		private readonly Dictionary<string, int> indexByName = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

		private int limit;

		public int Width()
		{
			return width;
		}

		public void Width(int value)
		{
			width = value;
		}

		public int Height()
		{
			return height;
		}

		public void Height(int value)
		{
			height = value;
		}

		public int Depth()
		{
			return depth;
		}

		public void Depth(int value)
		{
			depth = value;
		}

		public int Offset()
		{
			return offset;
		}

		public void Offset(int value)
		{
			offset = value;
		}

		public int Priority()
		{
			return priority;
		}

		public void Priority(int value)
		{
			priority = value;
		}

		public int Revision()
		{
			return revision;
		}

		public void Revision(int value)
		{
			revision = value;
		}

		public int Start()
		{
			return start;
		}

		public void Start(int value)
		{
			start = value;
		}

		public int Limit()
		{
			return limit;
		}

		public void Limit(int value)
		{
			limit = value;
		}

		/// <summary>
		/// Returns the field's own list, not a copy. Nothing here keeps it aligned with Names or
		/// IndexByName, so callers that pair them by position must keep them in step.
		/// </summary>
		public List<ElementId> ElementIds()
		{
			return elementIds;
		}

		public List<string> Names()
		{
			return names;
		}

		public Dictionary<string, int> IndexByName()
		{
			return indexByName;
		}
	}
	public class RegistryOptions
	{
		private int left;

		private int top;

		private int right;

		private readonly List<string> tags = new List<string>();

		/// <summary>
		/// Uses the same case-insensitive ordinal keying as IndexByName in ElementSet2.
		/// </summary>
		private readonly Dictionary<string, int> aliasIndex = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

		private int bottom;
		public int Left()
		{
			return left;
		}

		public void Left(int value)
		{
			left = value;
		}

		public int Top()
		{
			return top;
		}

		public void Top(int value)
		{
			top = value;
		}

		public int Right()
		{
			return right;
		}

		public void Right(int value)
		{
			right = value;
		}

		public int Bottom()
		{
			return bottom;
		}

		public void Bottom(int value)
		{
			bottom = value;
		}

		public List<string> Tags()
		{
			return tags;
		}

		public Dictionary<string, int> AliasIndex()
		{
			return aliasIndex;
		}
	}
}
