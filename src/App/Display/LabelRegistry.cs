/*
 * Holds four integer values, each read and written through a pair of same-named methods, plus a
 * list of names and a name-to-integer map that are handed out directly.
 */
using System;
using System.Collections.Generic;

namespace App.Display;

public class LabelRegistry
{
	private int firstValue;

	private int secondValue;

	private int thirdValue;

	private int fourthValue;

	private readonly List<string> names = new List<string>();

	/// <summary>
	/// Ordinal, case-insensitive keys: "Door" and "DOOR" share one entry.
	/// </summary>
	private readonly Dictionary<string, int> nameIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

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

	/// <summary>
	/// Returns the live list, so callers edit this registry's state directly.
	/// </summary>
	public List<string> Names()
	{
		return names;
	}

	public Dictionary<string, int> NameIndex()
	{
		return nameIndex;
	}
}
