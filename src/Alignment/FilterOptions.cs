/*
 * Holds filter settings as getter and setter method pairs, naming a Revit category and built-in
 * parameter. Each new instance starts with every flag true, the category set to mechanical
 * equipment and the parameter set to the model mark. Setters store values without checks.
 */
using Autodesk.Revit.DB;

namespace Alignment;

public class FilterOptions
{
	private bool isEnabled = true;

	/// <summary>
	/// Holds the default value of ToneMode until SetFilter is called.
	/// </summary>
	private ToneMode filter;

	/// <summary>
	/// Label and description stay null until they are set.
	/// </summary>
	private string label;

	/// <summary>
	/// This default and the parameter default below stay in effect until SetCategory or
	/// SetParameter replaces them.
	/// </summary>
	private BuiltInCategory category = BuiltInCategory.OST_MechanicalEquipment;

	private bool isVisible = true;

	private bool isLocked = true;

	private string description;

	private bool isReadOnly = true;

	private BuiltInParameter parameter = BuiltInParameter.ALL_MODEL_MARK;

	private bool isRequired = true;

	public bool IsEnabled()
	{
		return isEnabled;
	}

	public void SetIsEnabled(bool value)
	{
		isEnabled = value;
	}

	public ToneMode Filter()
	{
		return filter;
	}

	public void SetFilter(ToneMode value)
	{
		filter = value;
	}

	public string Label()
	{
		return label;
	}

	public void SetLabel(string value)
	{
		label = value;
	}

	public BuiltInCategory Category()
	{
		return category;
	}

	public void SetCategory(BuiltInCategory value)
	{
		category = value;
	}

	public bool IsVisible()
	{
		return isVisible;
	}

	public void SetIsVisible(bool value)
	{
		isVisible = value;
	}

	public bool IsLocked()
	{
		return isLocked;
	}

	public void SetIsLocked(bool value)
	{
		isLocked = value;
	}

	public string Description()
	{
		return description;
	}

	public void SetDescription(string value)
	{
		description = value;
	}

	public bool IsReadOnly()
	{
		return isReadOnly;
	}

	public void SetIsReadOnly(bool value)
	{
		isReadOnly = value;
	}

	public BuiltInParameter Parameter()
	{
		return parameter;
	}

	public void SetParameter(BuiltInParameter value)
	{
		parameter = value;
	}

	public bool IsRequired()
	{
		return isRequired;
	}

	public void SetIsRequired(bool value)
	{
		isRequired = value;
	}
}
