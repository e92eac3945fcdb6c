/*
 * Holds eight integer values, each read and written through a pair of same-named methods, plus a
 * list of Revit element ids, a list of labels and a name-to-integer map. The collections are
 * handed out directly and no method here ties the three together.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace App.Display;

public class ElementRegistry
{
	private int firstValue;

	private int secondValue;

	private int thirdValue;

	private int fourthValue;

	private int fifthValue;

	private int sixthValue;

	private int seventhValue;

	private int eighthValue;

	private readonly List<ElementId> elementIds = new List<ElementId>();

	private readonly List<string> labels = new List<string>();

	/// <summary>
	/// Keys compare ordinally and ignore case, so "Level 1" and "LEVEL 1" are one entry, and a
	/// second Add of either throws.
	/// </summary>
	private readonly Dictionary<string, int> indexByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

	public int FirstValue()
	{
		return firstValue;
	}

	public void FirstValue(int value)
	{
		firstValue = value;
	}

	public int SecondValue()
	{
		return secondValue;
	}

	public void SecondValue(int value)
	{
		secondValue = value;
	}

	public int ThirdValue()
	{
		return thirdValue;
	}

	public void ThirdValue(int value)
	{
		thirdValue = value;
	}

	public int FourthValue()
	{
		return fourthValue;
	}

	public void FourthValue(int value)
	{
		fourthValue = value;
	}

	public int FifthValue()
	{
		return fifthValue;
	}

	public void FifthValue(int value)
	{
		fifthValue = value;
	}

	public int SixthValue()
	{
		return sixthValue;
	}

	public void SixthValue(int value)
	{
		sixthValue = value;
	}

	public int SeventhValue()
	{
		return seventhValue;
	}

	public void SeventhValue(int value)
	{
		seventhValue = value;
	}

	public int EighthValue()
	{
		return eighthValue;
	}

	public void EighthValue(int value)
	{
		eighthValue = value;
	}

	/// <summary>
	/// Returns the field's own list, not a copy, so a caller's Add or Clear changes this registry;
	/// readonly only stops the field being reassigned.
	/// </summary>
	public List<ElementId> ElementIds()
	{
		return elementIds;
	}

	public List<string> Labels()
	{
		return labels;
	}

	public Dictionary<string, int> IndexByName()
	{
		return indexByName;
	}
}
