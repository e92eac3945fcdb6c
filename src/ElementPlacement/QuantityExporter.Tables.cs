using System;
using System.Collections.Generic;
using App.Resources;
using Autodesk.Revit.DB;

namespace ElementPlacement;

public static partial class QuantityExporter
{
	static QuantityExporter()
	{
		SizedLengthCategories = Ids(BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_CableTray, BuiltInCategory.OST_Conduit);
		OtherLengthCategories = Ids(BuiltInCategory.OST_DuctInsulations, BuiltInCategory.OST_PipeInsulations, BuiltInCategory.OST_DuctLinings);
		FittingCategories = Ids(BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_CableTrayFitting, BuiltInCategory.OST_ConduitFitting);
		// No MEP category of the take-off is measured by area or volume; they count as items.
		AreaCategories = new HashSet<int>();
		VolumeCategories = new HashSet<int>();
		// Connections are walked through runs, fittings and inline accessories.
		TraversableCategories = new BuiltInCategory[10]
		{
			BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_FlexPipeCurves,
			BuiltInCategory.OST_CableTray, BuiltInCategory.OST_Conduit, BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_PipeFitting,
			BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_PipeAccessory
		};
		// Generic part types say nothing about the fitting; the family name is read instead.
		IgnoredPartTypes = new HashSet<string>(StringComparer.Ordinal) { nameof(PartType.Normal), nameof(PartType.MultiPort) };
		WordSeparators = new char[3] { ' ', '_', '-' };
	}

	private static HashSet<int> Ids(params BuiltInCategory[] categories)
	{
		HashSet<int> set = new HashSet<int>();
		foreach (BuiltInCategory category in categories)
		{
			set.Add((int)category);
		}
		return set;
	}

	/// <summary>
	/// The MEP system type of the element (duct or piping system type, else the system
	/// classification); empty text when it has none.
	/// </summary>
	private static string GetLabelValue(Element element)
	{
		foreach (BuiltInParameter builtInParameter in new[] { BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM })
		{
			string text = GetParameterText(element, builtInParameter);
			if (!string.IsNullOrEmpty(text))
			{
				return text;
			}
		}
		return StringTable.EmptyText();
	}
}
