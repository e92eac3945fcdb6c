/*
 * Holds a list of Revit ElementId pairs and three integer values, read and written through plain
 * getters and setters without validation.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace App.Display;

	public class PairBuffer
	{
		/// <summary>
		/// Returns the field itself, so callers add or clear pairs directly on this list.
		/// </summary>
		public List<KeyValuePair<ElementId, ElementId>> GetPairs()
		{
			return pairs;
		}

		public int GetPrimaryValue()
		{
			return primaryValue;
		}

		public void SetPrimaryValue(int value)
		{
			primaryValue = value;
		}

		public int GetSecondaryValue()
		{
			return secondaryValue;
		}

		public void SetSecondaryValue(int value)
		{
			secondaryValue = value;
		}

		public int GetTertiaryValue()
		{
			return tertiaryValue;
		}

		public void SetTertiaryValue(int value)
		{
			tertiaryValue = value;
		}

		private readonly List<KeyValuePair<ElementId, ElementId>> pairs = new List<KeyValuePair<ElementId, ElementId>>();

		/// <summary>
		/// Starts at zero until its setter is called.
		/// </summary>
		private int primaryValue;

		private int secondaryValue;

		private int tertiaryValue;
	}
