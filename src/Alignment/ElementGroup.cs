/*
 * Stores one group's settings as getter and setter method pairs: an index range, a grid position
 * with a span, a caption and title, level, order and priority numbers, a Revit element id, and two
 * string lists. Setters store values as given, without checks, and getters return them unchanged.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Alignment;

public class ElementGroup
{
	/// <summary>
	/// Nothing here keeps startIndex at or below endIndex; the pair is only as consistent as its
	/// callers make it.
	/// </summary>
	private int startIndex;

	private int endIndex;

	private int row;

	private int column;

	private int span;

	private string caption;

	private int level;

	private int order;

	private int priority;

	/// <summary>
	/// Holds null until SetTargetId is called, because ElementId is a reference type.
	/// </summary>
	private ElementId targetId;

	private string title;

	/// <summary>
	/// Both lists start empty rather than null, but SetNames and SetAliases store whatever
	/// reference they are given.
	/// </summary>
	private List<string> names = new List<string>();

	private List<string> aliases = new List<string>();

	public int StartIndex()
	{
		return startIndex;
	}

	public void SetStartIndex(int value)
	{
		startIndex = value;
	}

	public int EndIndex()
	{
		return endIndex;
	}

	public void SetEndIndex(int value)
	{
		endIndex = value;
	}

	public int Row()
	{
		return row;
	}

	public void SetRow(int value)
	{
		row = value;
	}

	public int Column()
	{
		return column;
	}

	public void SetColumn(int value)
	{
		column = value;
	}

	public int Span()
	{
		return span;
	}

	public void SetSpan(int value)
	{
		span = value;
	}

	public string Caption()
	{
		return caption;
	}

	public void SetCaption(string value)
	{
		caption = value;
	}

	public int Level()
	{
		return level;
	}

	public void SetLevel(int value)
	{
		level = value;
	}

	public int Order()
	{
		return order;
	}

	public void SetOrder(int value)
	{
		order = value;
	}

	public int Priority()
	{
		return priority;
	}

	public void SetPriority(int value)
	{
		priority = value;
	}

	public ElementId TargetId()
	{
		return targetId;
	}

	public void SetTargetId(ElementId value)
	{
		targetId = value;
	}

	public string Title()
	{
		return title;
	}

	public void SetTitle(string value)
	{
		title = value;
	}

	/// <summary>
	/// Returns the stored list itself, not a copy, so adding to the result changes this group's
	/// names.
	/// </summary>
	public List<string> Names()
	{
		return names;
	}

	public void SetNames(List<string> value)
	{
		names = value;
	}

	/// <summary>
	/// Also returns the stored list itself, so changes to the result change this group's aliases.
	/// </summary>
	public List<string> Aliases()
	{
		return aliases;
	}

	public void SetAliases(List<string> value)
	{
		aliases = value;
	}
}
