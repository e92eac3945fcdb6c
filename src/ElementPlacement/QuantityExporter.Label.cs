using App.Resources;
using Autodesk.Revit.DB;

namespace ElementPlacement;

public static partial class QuantityExporter
{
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
