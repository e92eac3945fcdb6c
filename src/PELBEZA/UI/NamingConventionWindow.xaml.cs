/*
 * Renames the Revit families, family types or system family types of one discipline to a coded
 * naming scheme. The constructor picks default codes and loads category mappings from the schema
 * store or a built-in table; an Excel sheet can replace them later. Each model element is wrapped
 * in an item that reads the committed owner and discipline codes through lambdas, and categories
 * are auto-matched by code. A mode toggle swaps the grid, code-builder labels and footer between
 * the three item lists. Typed codes take effect only after Apply Review commits them; each apply
 * renames in one transaction and keeps an undo snapshot and a result log for CSV export.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alignment;
using Autodesk.Revit.DB;
using CadWallImport;
using ElementPlacement;
using PELBEZA.Models;

namespace PELBEZA.UI
{
	/// <summary>
	/// Naming Convention window for one discipline.
	/// Left: model items + resolution table.  Right: code builder + prefix/suffix + preview/apply footer.
	/// </summary>
	public partial class NamingConventionWindow : Window
	{
		/// <summary>
		/// Document whose elements are listed and renamed; when it is null the constructor skips
		/// loading, so the lists stay empty.
		/// </summary>
		private readonly Document _doc;
		private readonly OptionKind _discipline;
		/// <summary>
		/// Supplies the element lists and category names and performs the code renames; every model
		/// read in this window goes through it.
		/// </summary>
		private readonly CategoryMapper _familyService = new();
		private readonly CategoryMappingReader _excelService = new();

		/// <summary>
		/// One list per mode, and ItemsGrid is bound to one of them at a time by ApplyModeToUi.
		/// LoadAllFromModel clears and refills them in place, so the bound collection instance
		/// stays the same.
		/// </summary>
		private ObservableCollection<FamilyItem> _allFamilies = new();
		private ObservableCollection<TypeItem> _allTypes = new();
		private ObservableCollection<SystemTypeItem> _allSystemTypes = new();
		/// <summary>
		/// Shared by every item and by CategoryColumn's ItemsSource; it is only cleared and
		/// refilled, never replaced, so the column's binding keeps pointing at it.
		/// </summary>
		private readonly ObservableCollection<CategoryMapping> _categoryMappings = new();

		private string _excelFilePath;
		/// <summary>
		/// Codes in effect for computed names and for Apply; the text boxes may differ until Apply
		/// Review copies them here. The constructor overwrites these defaults.
		/// </summary>
		private string _committedOwnerCode = "CLI";
		private string _committedDisciplineCode = "HV";

		/// <summary>
		/// Stays false until the constructor finishes, so handlers raised while the window is being
		/// set up return early.
		/// </summary>
		private bool _isInitialized = false;
		private Mode _currentMode = Mode.Family;

		private enum Mode { Family, Type, SystemFamily }

		public NamingConventionWindow(Document doc, OptionKind discipline)
		{
			InitializeComponent();
			this.Icon = AppIcon.Source;
			_doc = doc;
			_discipline = discipline;

			string code;
			string eyebrow;
			string tooltip;
			// Maps the discipline to its default discipline code, header text and tooltip; any
			// value not listed falls to the mechanical default of "HV".
			switch (discipline)
			{
				case OptionKind.StandardAlt:
					code = "ELC"; eyebrow = "PELBEZA · ELECTRICAL DISCIPLINE"; tooltip = "ELC = Electrical, LC = Low Current";
					break;
				case OptionKind.Extended:
					code = "ST"; eyebrow = "PELBEZA · STRUCTURAL DISCIPLINE"; tooltip = "ST = Structure";
					break;
				case OptionKind.ExtendedAlt:
					code = "AR"; eyebrow = "PELBEZA · ARCHITECTURE DISCIPLINE"; tooltip = "AR = Architecture";
					break;
				default:
					code = "HV"; eyebrow = "PELBEZA · MECHANICAL DISCIPLINE"; tooltip = "HV = HVAC, FF = Fire Fighting, PL = Plumbing";
					break;
			}
			// TextChanged fires here but is ignored because _isInitialized is still false.
			OwnerCodeBox.Text = UserSettings.Owner;
			DisciplineCodeBox.Text = code;
			HeaderEyebrowText.Text = eyebrow;
			DisciplineCodeBox.ToolTip = tooltip;
			// Committing the starting values means the pending-changes badge begins hidden.
			_committedOwnerCode = OwnerCodeBox.Text.Trim();
			_committedDisciplineCode = DisciplineCodeBox.Text.Trim();
			CategoryColumn.ItemsSource = _categoryMappings;

			// Order matters: mappings must exist before auto-matching, and items must exist for
			// auto-matching to fill. When nothing was preloaded the auto-match is skipped, because
			// there are no codes to match until a sheet is loaded.
			bool preloaded = PreloadCategoryMappings();
			if (_doc != null)
				LoadAllFromModel();
			if (preloaded)
				TryAutoMatchCategories();
			// Binds the grid and sets labels for the default Family mode before the footer and
			// builder read from the selected list.
			ApplyModeToUi();
			UpdateStatusStrip();
			UpdateFooterAndPreview();
			UpdateBuilderForSelection();
			// Set only after all setup calls, so their side effects do not reach the guarded
			// handlers.
			_isInitialized = true;
			ShowPendingChangesBadge();
		}

		/// <summary>
		/// Rebuilds all three item lists from the document, so earlier category picks and ticks are
		/// lost; callers run TryAutoMatchCategories afterwards to refill what can be matched. Each
		/// item gets lambdas that return the committed codes, so its computed name follows Apply
		/// Review without the items being rebuilt.
		/// </summary>
		private void LoadAllFromModel()
		{
			_allFamilies.Clear();
			foreach (Family f in _familyService.GetFamiliesByDiscipline(_doc, _discipline))
			{
				var item = new FamilyItem(f, () => _committedOwnerCode);
				// Any property change on any item refreshes the footer and preview. A loop that
				// sets a property on N items therefore triggers N refreshes.
				item.PropertyChanged += (s, e) => UpdateFooterAndPreview();
				_allFamilies.Add(item);
			}

			// The discipline flag and the skip-category flag go to type and system items only;
			// skipCategoryCode is true only for ExtendedAlt, which the constructor labels
			// Architecture.
			bool needsDisciplineCode = CategoryMapper.UsesSecondaryDiscipline(_discipline);
			bool skipCategoryCode = _discipline == OptionKind.ExtendedAlt;
			_allTypes.Clear();
			foreach (FamilySymbol fs in _familyService.GetFamilySymbols(_doc, _discipline))
			{
				var item = new TypeItem(fs, () => _committedDisciplineCode, () => _committedOwnerCode, needsDisciplineCode, skipCategoryCode);
				item.PropertyChanged += (s, e) => UpdateFooterAndPreview();
				_allTypes.Add(item);
			}

			_allSystemTypes.Clear();
			foreach (var (systemType, kind) in _familyService.GetTypesByDiscipline(_doc, _discipline))
			{
				var item = new SystemTypeItem(systemType, kind, () => _committedDisciplineCode, () => _committedOwnerCode, needsDisciplineCode, skipCategoryCode);
				item.PropertyChanged += (s, e) => UpdateFooterAndPreview();
				_allSystemTypes.Add(item);
			}
		}

		/// <summary>
		/// Returns true when mappings were added. The schema store wins when it has codes for this
		/// discipline. Otherwise ExtendedAlt and Extended use the built-in tables, and any other
		/// discipline gets an empty list and false, leaving the user to load a sheet.
		/// </summary>
		private bool PreloadCategoryMappings()
		{
			string discCode = CategoryMapper.GetDisciplineLabel(_discipline);

			// The naming schema file, when it has codes for this discipline, drives the category codes.
			var fromSchema = NamingSchemaStore.GetCategoryMappings(discCode);
			if (fromSchema.Count > 0)
			{
				foreach (CategoryMapping m in fromSchema)
					_categoryMappings.Add(m);
				string fileName = "";
				// A failure reading the schema path leaves the file name blank in the label
				// instead of stopping the window from opening.
				try { fileName = System.IO.Path.GetFileName(NamingSchemaStore.SchemaPath()); } catch { }
				BrowseExcelButton.Content = "Override with sheet…";
				ExcelFileNameText.Text = $"{fileName} · {fromSchema.Count} {discCode} categories";
				ExcelFileNameText.ToolTip = "Category codes are coming from your naming schema file. Edit that workbook and every PELBEZA naming tool follows.";
				return true;
			}

			// Architecture and Structural fall back to built-in codes; other disciplines need a Category Mapping sheet.
			var preloaded = _discipline == OptionKind.ExtendedAlt ? CategoryMapper.BuildCodedCategoryMappings()
				: _discipline == OptionKind.Extended ? CategoryMapper.BuildCategoryMappings()
				: new List<CategoryMapping>();
			// The button and label keep their XAML text in this case.
			if (preloaded.Count == 0) return false;

			foreach (CategoryMapping m in preloaded)
				_categoryMappings.Add(m);

			BrowseExcelButton.Content = "Override with sheet…";
			ExcelFileNameText.Text = $"Built-in {discCode} codes ({preloaded.Count} categories) — no file needed";
			ExcelFileNameText.ToolTip = "PELBEZA's own table. Load a naming schema file to drive these from your standard instead.";
			return true;
		}

		private void MaterialCodesButton_Click(object sender, RoutedEventArgs e)
		{
			// Modal, so the rebuild below runs only after the material editor closes.
			var editor = new MaterialMappingWindow(_doc) { Owner = this };
			editor.ShowDialog();
			// Rebuild from the Revit model so previews/compliance checks pick up current material codes.
			LoadAllFromModel();
			TryAutoMatchCategories();
			UpdateStatusStrip();
			UpdateFooterAndPreview();
			UpdateBuilderForSelection();
		}

		/// <summary>
		/// Replaces the category list with the sheet's mappings sorted by CategoryName, clears
		/// every item's category, then re-runs auto-match against the new codes. If
		/// ReadCategoryMappings throws, the list has not been cleared yet, so the previous mappings
		/// stay in use.
		/// </summary>
		private void BrowseExcelButton_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Select Category Mapping Sheet", Filter = "Excel Files (*.xlsx)|*.xlsx" };
			if (dlg.ShowDialog() != true) return;
			_excelFilePath = dlg.FileName;
			ExcelFileNameText.Text = System.IO.Path.GetFileName(_excelFilePath);

			try
			{
				// Non-fatal problems come back in warnings and are shown after the list is loaded;
				// fatal ones throw into the catch below.
				List<CategoryMapping> all = _excelService.ReadCategoryMappings(_excelFilePath, out List<string> warnings);
				_categoryMappings.Clear();
				var discMaps = all.OrderBy(m => m.CategoryName);
				foreach (CategoryMapping m in discMaps)
					_categoryMappings.Add(m);

				// Clearing is needed because TryAutoMatchCategories skips any item that already
				// has a category, so stale picks from the old list would survive otherwise.
				foreach (var f in _allFamilies) f.SelectedCategory = null;
				foreach (var t in _allTypes) t.SelectedCategory = null;
				foreach (var s in _allSystemTypes) s.SelectedCategory = null;

				if (warnings.Count > 0)
					MessageBox.Show(string.Join(Environment.NewLine, warnings), "Import warnings", MessageBoxButton.OK, MessageBoxImage.Warning);

				TryAutoMatchCategories();
				UpdateStatusStrip();
				UpdateFooterAndPreview();
			}
			catch (Exception ex)
			{
				MessageBox.Show("Could not read the Excel file:\n" + ex.Message, "Import failed", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Fills only items with no category, so manual picks are kept. Families and types use the
		/// category name from the service; system types use LookupTypeName on their kind. That
		/// string is matched against each mapping's Code, not its CategoryName.
		/// </summary>
		private void TryAutoMatchCategories()
		{
			foreach (var f in _allFamilies)
			{
				if (f.SelectedCategory != null) continue;
				string catName = _familyService.GetFamilyCategoryName(f.RevitFamily, _discipline);
				AssignIfMatch(f, catName);
			}
			foreach (var t in _allTypes)
			{
				if (t.SelectedCategory != null) continue;
				string catName = _familyService.GetSymbolCategoryName(t.RevitType, _discipline);
				AssignIfMatch(t, catName);
			}
			foreach (var s in _allSystemTypes)
			{
				if (s.SelectedCategory != null) continue;
				string kind = _familyService.LookupTypeName(s.SystemKind, _discipline);
				AssignIfMatch(s, kind);
			}
		}

		/// <summary>
		/// Matching ignores case, so "dct" matches a mapping with Code "DCT". With duplicate codes
		/// the first mapping in list order wins; a blank or unmatched code leaves the item
		/// unchanged. The two overloads below have the same body for the other item classes.
		/// </summary>
		private void AssignIfMatch(FamilyItem item, string code)
		{
			if (string.IsNullOrWhiteSpace(code)) return;
			var match = _categoryMappings.FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase));
			if (match != null) item.SelectedCategory = match;
		}

		private void AssignIfMatch(TypeItem item, string code)
		{
			if (string.IsNullOrWhiteSpace(code)) return;
			var match = _categoryMappings.FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase));
			if (match != null) item.SelectedCategory = match;
		}

		private void AssignIfMatch(SystemTypeItem item, string code)
		{
			if (string.IsNullOrWhiteSpace(code)) return;
			var match = _categoryMappings.FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase));
			if (match != null) item.SelectedCategory = match;
		}

		/// <summary>
		/// Any toggle other than the Type or System one selects Family mode. Before initialization
		/// the constructor applies the mode itself, so early Checked events are ignored.
		/// </summary>
		private void ModeToggle_Checked(object sender, RoutedEventArgs e)
		{
			if (!_isInitialized) return;
			if (sender == TypeModeToggle) _currentMode = Mode.Type;
			else if (sender == SystemModeToggle) _currentMode = Mode.SystemFamily;
			else _currentMode = Mode.Family;
			ApplyModeToUi();
			UpdateFooterAndPreview();
			UpdateBuilderForSelection();
		}

		private void ApplyModeToUi()
		{
			// The shift-click anchor belongs to the rows of the previous list, so it is dropped
			// when the list changes.
			_tickAnchor = null;
			bool isType = _currentMode == Mode.Type;
			bool isSystem = _currentMode == Mode.SystemFamily;
			bool usesDisciplineCode = CategoryMapper.UsesSecondaryDiscipline(_discipline);

			// Material and dimension segments appear only in type or system mode, and only for
			// disciplines that use the secondary discipline code.
			bool showSegmentRow = isType || isSystem; // family mode drops the Discipline segment
			bool showExtended = (isType || isSystem) && usesDisciplineCode;

			DisciplinePanel.Visibility = showSegmentRow ? Visibility.Visible : Visibility.Collapsed;
			ParentFamilyColumn.Visibility = (isType || isSystem) ? Visibility.Visible : Visibility.Collapsed;
			TypeMarkColumn.Visibility = ((isType || isSystem) && usesDisciplineCode) ? Visibility.Visible : Visibility.Collapsed;
			SegmentExtended.Visibility = showExtended ? Visibility.Visible : Visibility.Collapsed;
			SegmentCSeparator.Visibility = showSegmentRow ? Visibility.Visible : Visibility.Collapsed;
			SegmentDSeparator.Visibility = showSegmentRow ? Visibility.Visible : Visibility.Collapsed;
			// The owner segment is level 6 in the six-part scheme and level 4 in the four-part
			// scheme.
			SegmentDLabel.Text = usesDisciplineCode ? "L06 · OWNER" : "L04 · OWNER";

			if (isType)
			{
				HeaderTitleText.Text = "Type Naming Convention";
				HeaderSubtitleText.Text = usesDisciplineCode
					? "Coding structure: Discipline (" + CategoryMapper.GetDisciplineLabel(_discipline) + ") – Category Code – Type Mark – Material – Dimensions – Owner"
					: "Coding structure: Discipline – Category Code – Description – Owner";
				GridHeaderText.Text = "LOADED TYPES";
				NameColumn.Header = "Current Type Name";
				CategoryColumn.Header = "Family Category";
				BuilderHeaderText.Text = "SELECTED TYPE — CODE BUILDER";
				SegmentALabel.Text = "LEVEL 01 · DISCIPLINE";
				SegmentCLabel.Text = usesDisciplineCode ? "L03 · TYPE MARK" : "L03 · DESCRIPTION";
				ParentFamilyColumn.Header = "Parent Family";
				// One column is reused: it binds ParentFamilyName in type mode and SystemKind in
				// system mode, so the binding is replaced on every switch. Family mode collapses
				// it and leaves the binding alone.
				ParentFamilyColumn.Binding = new System.Windows.Data.Binding("ParentFamilyName");
				ItemsGrid.ItemsSource = _allTypes;
			}
			else if (isSystem)
			{
				HeaderTitleText.Text = "System Family Naming Convention";
				// Text used only in the subtitle; it names the system kinds listed for each
				// discipline.
				string kinds = _discipline == OptionKind.ExtendedAlt ? "Wall Types, Floor Types, Ceiling Types, Roof Types"
					: _discipline == OptionKind.Extended ? "Wall Types, Stair Types"
					: _discipline == OptionKind.StandardAlt ? "Cable Tray Types, Conduit Types"
					: "Pipe Types, Duct Types, Piping/Duct Systems";
				HeaderSubtitleText.Text = usesDisciplineCode
					? "Coding structure: Discipline – Category – Type Mark – Material – Dimensions – Owner (" + kinds + ")"
					: "Coding structure: Discipline – Category – Description – Owner (" + kinds + ")";
				GridHeaderText.Text = "LOADED SYSTEM FAMILIES";
				NameColumn.Header = "Current Type Name";
				CategoryColumn.Header = "Category";
				BuilderHeaderText.Text = "SELECTED SYSTEM TYPE — CODE BUILDER";
				SegmentALabel.Text = "LEVEL 01 · DISCIPLINE";
				SegmentCLabel.Text = usesDisciplineCode ? "L03 · TYPE MARK" : "L03 · DESCRIPTION";
				ParentFamilyColumn.Header = "Kind";
				ParentFamilyColumn.Binding = new System.Windows.Data.Binding("SystemKind");
				ItemsGrid.ItemsSource = _allSystemTypes;
			}
			else
			{
				HeaderTitleText.Text = "Family Naming Convention";
				HeaderSubtitleText.Text = usesDisciplineCode
					? "Coding structure: Owner – Family Category (full name) – Description"
					: "Coding structure: Owner – Family Category – Description";
				GridHeaderText.Text = "LOADED FAMILIES";
				NameColumn.Header = "Current Family Name";
				CategoryColumn.Header = "Family Category";
				BuilderHeaderText.Text = "SELECTED FAMILY — CODE BUILDER";
				SegmentALabel.Text = "LEVEL 01 · OWNER";
				SegmentCLabel.Text = "L03 · DESCRIPTION";
				ItemsGrid.ItemsSource = _allFamilies;
			}
			UpdateStatusStrip();
		}

		/// <summary>
		/// Updates the builder from the raw text for a live preview only; item names and Apply
		/// still use the committed codes until Apply Review.
		/// </summary>
		private void OwnerCodeBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (!_isInitialized) return;
			UpdateBuilderPreviewOnly();
			ShowPendingChangesBadge();
		}

		private void DisciplineCodeBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (!_isInitialized) return;
			UpdateBuilderPreviewOnly();
			ShowPendingChangesBadge();
		}

		/// <summary>
		/// Compares trimmed text, so adding only spaces, such as "CLI " against "CLI", does not
		/// show the badge.
		/// </summary>
		private void ShowPendingChangesBadge()
		{
			bool changed = OwnerCodeBox.Text.Trim() != _committedOwnerCode
				|| DisciplineCodeBox.Text.Trim() != _committedDisciplineCode;
			PendingChangesBadge.Visibility = changed ? Visibility.Visible : Visibility.Collapsed;
		}

		// Commits the current Owner/Discipline text boxes as "in effect" for previews and Apply, then
		// recomputes all item names against them.
		private void ApplyReviewButton_Click(object sender, RoutedEventArgs e)
		{
			_committedOwnerCode = OwnerCodeBox.Text.Trim();
			_committedDisciplineCode = DisciplineCodeBox.Text.Trim();
			// Passes the committed owner to user settings; the constructor fills the owner box
			// from UserSettings.Owner.
			UserSettings.SetOriginatorAndOwner(null, _committedOwnerCode);
			// Reassigning each SelectedCategory to itself recomputes the names, which read the new
			// committed codes through the lambdas from LoadAllFromModel.
			foreach (var f in _allFamilies) f.SelectedCategory = f.SelectedCategory;
			foreach (var t in _allTypes) t.SelectedCategory = t.SelectedCategory;
			foreach (var s in _allSystemTypes) s.SelectedCategory = s.SelectedCategory;
			PendingChangesBadge.Visibility = Visibility.Collapsed;
			UpdateFooterAndPreview();
			UpdateBuilderForSelection();
		}

		/// <summary>
		/// Closes this window first, then shows the picker modally; a confirmed choice opens a new
		/// window for the same document.
		/// </summary>
		private void BackButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
			var picker = new DisciplinePickerWindow();
			if (picker.ShowDialog() == true && picker.SelectedDiscipline.HasValue)
			{
				var next = new NamingConventionWindow(_doc, picker.SelectedDiscipline.Value);
				next.Show();
			}
		}

		/// <summary>
		/// Element id to name before the latest batch. Each apply replaces it, so only the most
		/// recent batch can be undone.
		/// </summary>
		private Dictionary<ElementId, string> _undoSnapshot = new();

		/// <summary>
		/// Skips null and invalid ids; for a repeated id the first name is kept. Undo is enabled
		/// only when at least one entry was recorded.
		/// </summary>
		private void TakeUndoSnapshot(IEnumerable<(ElementId Id, string OriginalName)> items)
		{
			_undoSnapshot = new Dictionary<ElementId, string>();
			foreach (var (id, name) in items)
			{
				if (id != null && id != ElementId.InvalidElementId && !_undoSnapshot.ContainsKey(id))
					_undoSnapshot[id] = name;
			}
			UndoButton.IsEnabled = _undoSnapshot.Count > 0;
		}

		/// <summary>
		/// Restores every snapshot name in one transaction. A failure on one element is counted and
		/// the loop continues; only an exception outside that loop rolls the whole undo back. Ids
		/// whose element no longer exists are skipped without being counted. Example: 3 entries,
		/// one deleted and one that throws, gives Restored 1, Failed 1.
		/// </summary>
		private void UndoButton_Click(object sender, RoutedEventArgs e)
		{
			if (_undoSnapshot.Count == 0)
			{
				MessageBox.Show("Nothing to undo.", "Undo", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}
			if (MessageBox.Show($"This will restore the original names for {_undoSnapshot.Count} element(s).\n\nContinue?",
				"Confirm Undo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
				return;

			int restored = 0, failed = 0;
			using (var tx = new Transaction(_doc, "PELBEZA - Undo Naming Convention"))
			{
				tx.Start();
				try
				{
					foreach (var kv in _undoSnapshot)
					{
						try
						{
							Element el = _doc.GetElement(kv.Key);
							if (el != null) { el.Name = kv.Value; restored++; }
						}
						catch { failed++; }
					}
					tx.Commit();
				}
				catch (Exception ex)
				{
					tx.RollBack();
					MessageBox.Show("Undo rolled back:\n" + ex.Message, "Undo failed", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
			}
			// The snapshot is cleared only after a committed undo, so a rolled-back undo can be
			// retried.
			_undoSnapshot.Clear();
			UndoButton.IsEnabled = false;
			MessageBox.Show($"Undo complete.\n\nRestored: {restored}" + (failed > 0 ? $"\nFailed: {failed}" : ""),
				"Undo done", MessageBoxButton.OK, failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
			// Reloads the items so their original names reflect the restored model.
			Refresh_Click(this, new RoutedEventArgs());
		}

		private void ItemsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (!_isInitialized) return;
			UpdateBuilderForSelection();
			UpdatePrefixSuffixPreview();
		}

		/// <summary>
		/// Last clicked row for shift-click range ticking; typed as object because the rows can be
		/// any of the three item classes.
		/// </summary>
		private object _tickAnchor;

		// Shift+click ticks/unticks a whole range between two rows.
		private void ItemsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// The unmapped count depends on the ticks, so it is refreshed when Toggle returns
			// true.
			if (GridCheckBoxes.Toggle<object>(ItemsGrid, e, GetIncluded, SetIncluded, ref _tickAnchor))
				UpdateStatusStrip();
		}

		/// <summary>
		/// Rows of any other type read as not included, and SetIncluded below ignores them.
		/// </summary>
		private static bool GetIncluded(object item) => item switch
		{
			FamilyItem f => f.IsIncluded,
			TypeItem t => t.IsIncluded,
			SystemTypeItem s => s.IsIncluded,
			_ => false,
		};

		private static void SetIncluded(object item, bool value)
		{
			switch (item)
			{
				case FamilyItem f: f.IsIncluded = value; break;
				case TypeItem t: t.IsIncluded = value; break;
				case SystemTypeItem s: s.IsIncluded = value; break;
			}
		}

		/// <summary>
		/// Builds the code string itself from the typed, uncommitted box values, so the result can
		/// differ from the item's NewName until Apply Review. Blank boxes show "—". Example in type
		/// mode with the extended convention: "HV", "DCT", mark "01", material "GS", dimensions
		/// "300x200" and owner "CLI" give "HV-DCT-01-GS-300x200-CLI". With no selected row only the
		/// discipline and owner segments change.
		/// </summary>
		private void UpdateBuilderPreviewOnly()
		{
			string owner = string.IsNullOrWhiteSpace(OwnerCodeBox.Text) ? "—" : OwnerCodeBox.Text.Trim();
			string disciplineCode = string.IsNullOrWhiteSpace(DisciplineCodeBox.Text) ? "—" : DisciplineCodeBox.Text.Trim();
			if (_currentMode == Mode.Type)
			{
				SegmentAText.Text = disciplineCode;
				SegmentDText.Text = owner;
				if (ItemsGrid.SelectedItem is TypeItem st0)
				{
					string catCode0 = st0.SelectedCategory?.Code ?? "—";
					if (st0.UsesExtendedConvention)
					{
						SegmentMaterialText.Text = st0.Material;
						SegmentDimensionsText.Text = st0.Dimensions;
						BuilderResultText.Text = st0.IsMapped ? $"{disciplineCode}-{catCode0}-{st0.TypeMark}-{st0.Material}-{st0.Dimensions}-{owner}" : "Select a category to build the code";
					}
					else
					{
						BuilderResultText.Text = st0.IsMapped ? $"{disciplineCode}-{catCode0}-{st0.OriginalName}-{owner}" : "Select a category to build the code";
					}
				}
			}
			else if (_currentMode == Mode.SystemFamily)
			{
				SegmentAText.Text = disciplineCode;
				SegmentDText.Text = owner;
				if (ItemsGrid.SelectedItem is SystemTypeItem sys0)
				{
					string catCode0 = sys0.SelectedCategory?.Code ?? "—";
					if (sys0.UsesExtendedConvention)
					{
						SegmentMaterialText.Text = sys0.Material;
						SegmentDimensionsText.Text = sys0.Dimensions;
						BuilderResultText.Text = sys0.IsMapped ? $"{disciplineCode}-{catCode0}-{sys0.TypeMark}-{sys0.Material}-{sys0.Dimensions}-{owner}" : "Select a category to build the code";
					}
					else
					{
						BuilderResultText.Text = sys0.IsMapped ? $"{disciplineCode}-{catCode0}-{sys0.OriginalName}-{owner}" : "Select a category to build the code";
					}
				}
			}
			else // Family mode — no Discipline in the preview at all, to match the family-naming scheme.
			{
				SegmentAText.Text = owner;
				if (ItemsGrid.SelectedItem is FamilyItem f)
				{
					// Family mode uses the category's full name, so owner "CLI", category "Doors"
					// and name "Single" give "CLI-Doors-Single".
					string? catName = f.SelectedCategory?.CategoryName;
					BuilderResultText.Text = catName != null ? $"{owner}-{catName}-{f.OriginalName}" : "Select a category to build the code";
				}
			}
		}

		/// <summary>
		/// Fills every builder segment from the committed codes and the selected item; the result
		/// shown is the item's own NewName, so it matches what Apply writes. A null NewName shows
		/// the category prompt, and no selection resets the segments to "—".
		/// </summary>
		private void UpdateBuilderForSelection()
		{
			string owner = string.IsNullOrWhiteSpace(_committedOwnerCode) ? "—" : _committedOwnerCode;
			string disciplineCode = string.IsNullOrWhiteSpace(_committedDisciplineCode) ? "—" : _committedDisciplineCode;

			if (_currentMode == Mode.Type)
			{
				if (ItemsGrid.SelectedItem is TypeItem t)
				{
					SegmentAText.Text = disciplineCode;
					SegmentBText.Text = t.SelectedCategory?.Code ?? "—";
					// Segment C is the type mark under the extended convention, otherwise the
					// current name.
					SegmentCText.Text = t.UsesExtendedConvention ? t.TypeMark : t.OriginalName;
					SegmentMaterialText.Text = t.Material;
					SegmentDimensionsText.Text = t.Dimensions;
					SegmentDText.Text = owner;
					BuilderResultText.Text = t.NewName ?? "Select a category to build the code";
				}
				else
				{
					SegmentAText.Text = disciplineCode;
					SegmentBText.Text = "—";
					SegmentCText.Text = "—";
					SegmentMaterialText.Text = "—";
					SegmentDimensionsText.Text = "—";
					SegmentDText.Text = owner;
					BuilderResultText.Text = "—";
				}
			}
			else if (_currentMode == Mode.SystemFamily)
			{
				if (ItemsGrid.SelectedItem is SystemTypeItem s)
				{
					SegmentAText.Text = disciplineCode;
					SegmentBText.Text = s.SelectedCategory?.Code ?? "—";
					SegmentCText.Text = s.UsesExtendedConvention ? s.TypeMark : s.OriginalName;
					SegmentMaterialText.Text = s.Material;
					SegmentDimensionsText.Text = s.Dimensions;
					SegmentDText.Text = owner;
					BuilderResultText.Text = s.NewName ?? "Select a category to build the code";
				}
				else
				{
					SegmentAText.Text = disciplineCode;
					SegmentBText.Text = "—";
					SegmentCText.Text = "—";
					SegmentMaterialText.Text = "—";
					SegmentDimensionsText.Text = "—";
					SegmentDText.Text = owner;
					BuilderResultText.Text = "—";
				}
			}
			else
			{
				if (ItemsGrid.SelectedItem is FamilyItem f)
				{
					SegmentAText.Text = owner;
					SegmentBText.Text = f.SelectedCategory?.Code ?? "—";
					SegmentCText.Text = f.OriginalName;
					BuilderResultText.Text = f.NewName ?? "Select a category to build the code";
				}
				else
				{
					SegmentAText.Text = owner;
					SegmentBText.Text = "—";
					SegmentCText.Text = "—";
					BuilderResultText.Text = "—";
				}
			}
		}


		/// <summary>
		/// Ticks exactly the unmapped rows of the current list and unticks the mapped ones; each
		/// change raises PropertyChanged, which refreshes the footer.
		/// </summary>
		private void SelectUnmapped_Click(object sender, RoutedEventArgs e)
		{
			if (_currentMode == Mode.Type)
				foreach (var t in _allTypes) t.IsIncluded = !t.IsMapped;
			else if (_currentMode == Mode.SystemFamily)
				foreach (var s in _allSystemTypes) s.IsIncluded = !s.IsMapped;
			else
				foreach (var f in _allFamilies) f.IsIncluded = !f.IsMapped;
		}

		/// <summary>
		/// Reloads from the model and re-binds the grid. It also runs after every apply and undo,
		/// so each item's original name becomes the name now in the model.
		/// </summary>
		private void Refresh_Click(object sender, RoutedEventArgs e)
		{
			LoadAllFromModel();
			TryAutoMatchCategories();
			ApplyModeToUi();
			UpdateStatusStrip();
			UpdateFooterAndPreview();
		}

		private void UpdateStatusStrip()
		{
			// The "(built-in)" wording is used only for Extended.
			CategoriesLoadedText.Text = _discipline != OptionKind.Extended
				? $"{_categoryMappings.Count} categories loaded"
				: $"{_categoryMappings.Count} categories (built-in)";

			if (_currentMode == Mode.Type)
			{
				FamiliesFoundText.Text = $"{_allTypes.Count} types found in model";
				// Counts only ticked rows, so unticked unmapped rows are not reported.
				UnmappedText.Text = $"{_allTypes.Count(t => t.IsIncluded && !t.IsMapped)} unmapped";
			}
			else if (_currentMode == Mode.SystemFamily)
			{
				FamiliesFoundText.Text = $"{_allSystemTypes.Count} system types found in model";
				UnmappedText.Text = $"{_allSystemTypes.Count(t => t.IsIncluded && !t.IsMapped)} unmapped";
			}
			else
			{
				FamiliesFoundText.Text = $"{_allFamilies.Count} families found in model";
				UnmappedText.Text = $"{_allFamilies.Count(f => f.IsIncluded && !f.IsMapped)} unmapped";
			}
		}

		/// <summary>
		/// Splits the ticked items of the current mode: mapped and already compliant are skipped,
		/// mapped and not compliant go to the preview, and the rest are unmapped. Example: 10
		/// ticked, 7 mapped, 2 compliant gives "5 families ready · 2 already correct (skipped) · 3
		/// need a category…". Rows with a '-' separator still count as ready here; the apply
		/// methods filter them out.
		/// </summary>
		private void UpdateFooterAndPreview()
		{
			if (_currentMode == Mode.Type)
			{
				var mapped = _allTypes.Where(t => t.IsIncluded && t.IsMapped).ToList();
				var alreadyOk = mapped.Where(t => t.IsAlreadyCompliant).ToList();
				var toRename = mapped.Where(t => !t.IsAlreadyCompliant).ToList();

				int totalIncluded = _allTypes.Count(t => t.IsIncluded);
				int unmapped = totalIncluded - mapped.Count;
				PreviewList.ItemsSource = null;
				PreviewList.ItemsSource = toRename;
				PreviewCountText.Text = $"{toRename.Count} of {totalIncluded} ready";
				FooterSummaryText.Text = BuildFooterSummary(toRename.Count, alreadyOk.Count, unmapped, "types");
				ApplyButton.IsEnabled = toRename.Count > 0;
			}
			else if (_currentMode == Mode.SystemFamily)
			{
				var mapped = _allSystemTypes.Where(t => t.IsIncluded && t.IsMapped).ToList();
				var alreadyOk = mapped.Where(t => t.IsAlreadyCompliant).ToList();
				var toRename = mapped.Where(t => !t.IsAlreadyCompliant).ToList();

				int totalIncluded = _allSystemTypes.Count(t => t.IsIncluded);
				int unmapped = totalIncluded - mapped.Count;
				PreviewList.ItemsSource = null;
				PreviewList.ItemsSource = toRename;
				PreviewCountText.Text = $"{toRename.Count} of {totalIncluded} ready";
				FooterSummaryText.Text = BuildFooterSummary(toRename.Count, alreadyOk.Count, unmapped, "system types");
				ApplyButton.IsEnabled = toRename.Count > 0;
			}
			else
			{
				var mapped = _allFamilies.Where(f => f.IsIncluded && f.IsMapped).ToList();
				var alreadyOk = mapped.Where(f => f.IsAlreadyCompliant).ToList();
				var toRename = mapped.Where(f => !f.IsAlreadyCompliant).ToList();

				int totalIncluded = _allFamilies.Count(f => f.IsIncluded);
				int unmapped = totalIncluded - mapped.Count;
				PreviewList.ItemsSource = null;
				PreviewList.ItemsSource = toRename;
				PreviewCountText.Text = $"{toRename.Count} of {totalIncluded} ready";
				FooterSummaryText.Text = BuildFooterSummary(toRename.Count, alreadyOk.Count, unmapped, "families");
				ApplyButton.IsEnabled = toRename.Count > 0;
			}
			UpdateStatusStrip();
		}

		/// <summary>
		/// The ready count is always shown; the skipped and unmapped parts appear only when
		/// non-zero.
		/// </summary>
		private static string BuildFooterSummary(int toRenameCount, int alreadyOkCount, int unmappedCount, string noun)
		{
			var parts = new List<string> { $"{toRenameCount} {noun} ready" };
			if (alreadyOkCount > 0) parts.Add($"{alreadyOkCount} already correct (skipped)");
			if (unmappedCount > 0) parts.Add($"{unmappedCount} need a category before they can be renamed");
			return string.Join(" · ", parts);
		}

		/// <summary>
		/// Refuses to apply while typed codes differ from the committed ones, so the renames match
		/// the preview the user reviewed.
		/// </summary>
		private void ApplyButton_Click(object sender, RoutedEventArgs e)
		{
			if (PendingChangesBadge.Visibility == Visibility.Visible)
			{
				MessageBox.Show("Owner/Discipline has changed since the last review. Click 'Apply Review' first so the preview reflects the current values before applying.",
					"Review pending", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			if (_currentMode == Mode.Type) { ApplyTypeRename(); return; }
			if (_currentMode == Mode.SystemFamily) { ApplySystemTypeRename(); return; }
			ApplyFamilyRename();
		}

		/// <summary>
		/// Renames the ready families in one transaction; any failure rolls the whole batch back.
		/// </summary>
		private void ApplyFamilyRename()
		{
			// Family names need only the owner; the type and system applies also require a
			// discipline code.
			if (string.IsNullOrWhiteSpace(_committedOwnerCode))
			{
				MessageBox.Show("Enter an Owner Code and click Apply Review before applying.", "Owner Code required", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			// Items with a '-' separator are counted apart and left out of the batch.
			int separatorBlocked = _allFamilies.Count(f => f.IsIncluded && f.IsMapped && !f.IsAlreadyCompliant && f.HasInvalidSeparator);
			var toApply = _allFamilies.Where(f => f.IsIncluded && f.IsMapped && !f.IsAlreadyCompliant && !f.HasInvalidSeparator).ToList();

			if (toApply.Count == 0)
			{
				string msg = separatorBlocked > 0
					? $"{separatorBlocked} famili(es) contain '-' in their name, which is the naming code's own segment separator — go to Fine Tuning first to replace '-' with '_' or '/', then come back and re-scan."
					: "No families are ready to rename. Either map a category, or everything mapped is already named correctly.";
				MessageBox.Show(msg, "Nothing to apply", MessageBoxButton.OK, separatorBlocked > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
				return;
			}

			if (separatorBlocked > 0)
			{
				var overrideAnswer = MessageBox.Show(
					$"{separatorBlocked} familie(s) contain '-' in their name and will be SKIPPED (that character conflicts with the naming code's own segment separator). " +
					"Go to Fine Tuning to replace '-' with '_' or '/' in those names, then re-scan and apply again for them.\n\nContinue applying to the rest now?",
					"Some items will be skipped", MessageBoxButton.YesNo, MessageBoxImage.Warning);
				if (overrideAnswer != MessageBoxResult.Yes) return;
			}

			string note = _discipline == OptionKind.Extended
				? "Note: Family mode renames the family only. Switch to Types to rename Types separately."
				: "Note: this does NOT rename their Types — switch to the Types tab to apply the Type naming convention separately.";
			var answer = MessageBox.Show(
				$"This will rename {toApply.Count} families in the active document.\n\n{note}\n\nContinue?",
				"Confirm Apply", MessageBoxButton.YesNo, MessageBoxImage.Question);
			if (answer != MessageBoxResult.Yes) return;

			// Taken before the transaction starts, from the names loaded at the last refresh.
			TakeUndoSnapshot(toApply.Select(f => (f.FamilyId, f.OriginalName)));

			var results = new List<ElementNotice>();
			using (var tx = new Transaction(_doc, "PELBEZA - Apply Family Naming Convention"))
			{
				tx.Start();
				try
				{
					// Each call returns a per-item notice; any exception that escapes it rolls
					// back the whole batch.
					foreach (FamilyItem item in toApply)
						results.Add(_familyService.RenameFamily(_doc, item));
					tx.Commit();
				}
				catch (Exception ex)
				{
					tx.RollBack();
					Notifier.ShowError("Naming Convention", "Rolled back — nothing was written to the model.", ex, _doc);
					return;
				}
			}

			ReportResultsAndRefresh(results);
		}

		/// <summary>Renames the ready types in one transaction, same as this window's family-mode apply.</summary>
		private void ApplyTypeRename()
		{
			if (string.IsNullOrWhiteSpace(_committedOwnerCode))
			{
				MessageBox.Show("Enter an Owner Code and click Apply Review before applying.", "Owner Code required", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			// Type names start with the discipline code, so a blank one is refused.
			if (string.IsNullOrWhiteSpace(_committedDisciplineCode))
			{
				MessageBox.Show("Enter a Discipline code and click Apply Review before applying.", "Discipline required", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			int separatorBlocked = _allTypes.Count(t => t.IsIncluded && t.IsMapped && !t.IsAlreadyCompliant && t.HasInvalidSeparator);
			var toApply = _allTypes.Where(t => t.IsIncluded && t.IsMapped && !t.IsAlreadyCompliant && !t.HasInvalidSeparator).ToList();
			if (toApply.Count == 0)
			{
				string msg = separatorBlocked > 0
					? $"{separatorBlocked} type(s) contain '-' in their name, which is the naming code's own segment separator — go to Fine Tuning first to replace '-' with '_' or '/', then come back and re-scan."
					: "No types are ready to rename. Either map a category, or everything mapped is already named correctly.";
				MessageBox.Show(msg, "Nothing to apply", MessageBoxButton.OK, separatorBlocked > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
				return;
			}
			if (separatorBlocked > 0)
			{
				var overrideAnswer = MessageBox.Show(
					$"{separatorBlocked} type(s) contain '-' in their name and will be SKIPPED (that character conflicts with the naming code's own segment separator). " +
					"Go to Fine Tuning to replace '-' with '_' or '/' in those names, then re-scan and apply again for them.\n\nContinue applying to the rest now?",
					"Some items will be skipped", MessageBoxButton.YesNo, MessageBoxImage.Warning);
				if (overrideAnswer != MessageBoxResult.Yes) return;
			}

			var answer = MessageBox.Show($"This will rename {toApply.Count} types in the active document.\n\nContinue?",
				"Confirm Apply", MessageBoxButton.YesNo, MessageBoxImage.Question);
			if (answer != MessageBoxResult.Yes) return;

			TakeUndoSnapshot(toApply.Select(t => (t.TypeId, t.OriginalName)));
			var results = new List<ElementNotice>();
			using (var tx = new Transaction(_doc, "PELBEZA - Apply Type Naming Convention"))
			{
				tx.Start();
				try
				{
					foreach (TypeItem item in toApply)
						results.Add(_familyService.RenameType(_doc, item));
					tx.Commit();
				}
				catch (Exception ex)
				{
					tx.RollBack();
					Notifier.ShowError("Naming Convention", "Rolled back — nothing was written to the model.", ex, _doc);
					return;
				}
			}
			ReportResultsAndRefresh(results);
		}

		/// <summary>
		/// Renames the ready system types with the same checks, confirmation, snapshot and single
		/// transaction as the type apply.
		/// </summary>
		private void ApplySystemTypeRename()
		{
			if (string.IsNullOrWhiteSpace(_committedOwnerCode))
			{
				MessageBox.Show("Enter an Owner Code and click Apply Review before applying.", "Owner Code required", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			if (string.IsNullOrWhiteSpace(_committedDisciplineCode))
			{
				MessageBox.Show("Enter a Discipline code and click Apply Review before applying.", "Discipline required", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			int separatorBlocked = _allSystemTypes.Count(t => t.IsIncluded && t.IsMapped && !t.IsAlreadyCompliant && t.HasInvalidSeparator);
			var toApply = _allSystemTypes.Where(t => t.IsIncluded && t.IsMapped && !t.IsAlreadyCompliant && !t.HasInvalidSeparator).ToList();
			if (toApply.Count == 0)
			{
				string msg = separatorBlocked > 0
					? $"{separatorBlocked} system type(s) contain '-' in their name, which is the naming code's own segment separator — go to Fine Tuning first to replace '-' with '_' or '/', then come back and re-scan."
					: "No system types are ready to rename. Either map a category, or everything mapped is already named correctly.";
				MessageBox.Show(msg, "Nothing to apply", MessageBoxButton.OK, separatorBlocked > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
				return;
			}
			if (separatorBlocked > 0)
			{
				var overrideAnswer = MessageBox.Show(
					$"{separatorBlocked} system type(s) contain '-' in their name and will be SKIPPED (that character conflicts with the naming code's own segment separator). " +
					"Go to Fine Tuning to replace '-' with '_' or '/' in those names, then re-scan and apply again for them.\n\nContinue applying to the rest now?",
					"Some items will be skipped", MessageBoxButton.YesNo, MessageBoxImage.Warning);
				if (overrideAnswer != MessageBoxResult.Yes) return;
			}

			// Text used only in the confirmation message.
			string kinds = _discipline == OptionKind.Extended ? "Wall Types / Stair Types"
				: _discipline == OptionKind.StandardAlt ? "Cable Tray Types / Conduit Types"
				: "Pipe Types / Duct Types / Piping or Duct Systems";
			var answer = MessageBox.Show($"This will rename {toApply.Count} system family types ({kinds}) in the active document.\n\nContinue?",
				"Confirm Apply", MessageBoxButton.YesNo, MessageBoxImage.Question);
			if (answer != MessageBoxResult.Yes) return;

			TakeUndoSnapshot(toApply.Select(t => (t.TypeId, t.OriginalName)));
			var results = new List<ElementNotice>();
			using (var tx = new Transaction(_doc, "PELBEZA - Apply System Family Naming Convention"))
			{
				tx.Start();
				try
				{
					foreach (SystemTypeItem item in toApply)
						results.Add(_familyService.RenameSystemType(_doc, item));
					tx.Commit();
				}
				catch (Exception ex)
				{
					tx.RollBack();
					Notifier.ShowError("Naming Convention", "Rolled back — nothing was written to the model.", ex, _doc);
					return;
				}
			}
			ReportResultsAndRefresh(results);
		}

		/// <summary>
		/// An ElementNotice's Visible flag is read as success. The list is kept for Export Log, and
		/// the refresh reloads the items so the renamed names become the new originals.
		/// </summary>
		private void ReportResultsAndRefresh(List<ElementNotice> results)
		{
			int success = results.Count(r => r.Visible);
			int failed = results.Count(r => !r.Visible);

			_lastRunResults = results;
			ExportLogButton.IsEnabled = true;

			MessageBox.Show($"Done.\n\nRenamed: {success}\nFailed: {failed}" + (failed > 0 ? "\n\nUse Export Log to see details." : ""),
				"Naming convention applied",
				MessageBoxButton.OK,
				failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
			Refresh_Click(this, new RoutedEventArgs());
		}

		private List<ElementNotice> _lastRunResults = new();

		/// <summary>
		/// Writes one CSV row per result, or one row per old and new pair in its Items. Text fields
		/// are quoted, with inner quotes doubled by Csv: He said "x" becomes "He said ""x""". The
		/// success flag is written unquoted.
		/// </summary>
		private void ExportLogButton_Click(object sender, RoutedEventArgs e)
		{
			if (_lastRunResults.Count == 0)
			{
				MessageBox.Show("Nothing to export yet — apply the naming convention first.", "No log available",
					MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			var dlg = new Microsoft.Win32.SaveFileDialog
			{
				Title = "Export Rename Log",
				Filter = "CSV Files (*.csv)|*.csv",
				FileName = $"PELBEZA_RenameLog_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
			};
			if (dlg.ShowDialog() != true) return;

			static string Csv(string value) => (value ?? "").Replace("\"", "\"\"");

			using (var sw = new System.IO.StreamWriter(dlg.FileName))
			{
				sw.WriteLine("OriginalName,Success,Error,TypeOld,TypeNew");
				foreach (var r in _lastRunResults)
				{
					// A result with no pairs still gets a row, with the last two columns empty.
					if (r.Items.Count == 0)
					{
						sw.WriteLine($"\"{Csv(r.Title)}\",{r.Visible},\"{Csv(r.Label)}\",,");
						continue;
					}
					foreach (var (typeOld, typeNew) in r.Items)
						sw.WriteLine($"\"{Csv(r.Title)}\",{r.Visible},\"{Csv(r.Label)}\",\"{Csv(typeOld)}\",\"{Csv(typeNew)}\"");
				}
			}
			MessageBox.Show("Log exported.", "Done", MessageBoxButton.OK, MessageBoxImage.Information);
		}

		private readonly SheetWorkbook _complianceService = new();

		/// <summary>
		/// Builds three sheets from every item, whether ticked or not, and writes them to an xlsx
		/// file without opening a transaction. The IsCompliant column is filled from IsMapped, so
		/// it marks whether the item has a category.
		/// </summary>
		private void ComplianceReportButton_Click(object sender, RoutedEventArgs e)
		{
			var sections = new List<(string Name, List<SheetWorkbook.ExportRow> Rows)>
			{
				("Families", _allFamilies.Select(f =>
				{
					var row = new SheetWorkbook.ExportRow();
					row.ElementId = f.FamilyId;
					row.TypeName = f.SelectedCategory?.CategoryName;
					row.ActualValue = f.OriginalName;
					row.ExpectedValue = f.NewName;
					row.IsCompliant = f.IsMapped;
					return row;
				}).ToList()),
				("Types", _allTypes.Select(t =>
				{
					var row = new SheetWorkbook.ExportRow();
					row.ElementId = t.TypeId;
					row.TypeName = t.SelectedCategory?.CategoryName;
					row.ActualValue = t.OriginalName;
					row.ExpectedValue = t.NewName;
					row.IsCompliant = t.IsMapped;
					return row;
				}).ToList()),
				("System Families", _allSystemTypes.Select(s =>
				{
					var row = new SheetWorkbook.ExportRow();
					row.ElementId = s.TypeId;
					row.TypeName = s.SelectedCategory?.CategoryName;
					row.ActualValue = s.OriginalName;
					row.ExpectedValue = s.NewName;
					row.IsCompliant = s.IsMapped;
					return row;
				}).ToList()),
			};

			var dlg = new Microsoft.Win32.SaveFileDialog
			{
				Title = "Export Naming Compliance Report",
				Filter = "Excel Workbook (*.xlsx)|*.xlsx",
				FileName = $"PELBEZA_ComplianceReport_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
			};
			if (dlg.ShowDialog() != true) return;

			try
			{
				_complianceService.WriteSheets(dlg.FileName, sections);
				MessageBox.Show("Compliance report exported. Nothing in the model was changed — this is a read-only audit.\n\nFile:\n" + dlg.FileName,
					"Report exported", MessageBoxButton.OK, MessageBoxImage.Information);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Export failed:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void PrefixSuffixBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (!_isInitialized) return;
			UpdatePrefixSuffixPreview();
		}

		/// <summary>
		/// Shows prefix, sample name and suffix, with the sample taken from the selected row or
		/// else the first ticked item. Example: "X_" and "_A" around "Door" give "X_Door_A"; with
		/// no sample it shows "—". The null checks let it run even when the boxes are null.
		/// </summary>
		private void UpdatePrefixSuffixPreview()
		{
			string prefix = PrefixBox?.Text ?? "";
			string suffix = SuffixBox?.Text ?? "";
			string sample = null;

			if (_currentMode == Mode.Type)
				sample = (ItemsGrid.SelectedItem as TypeItem)?.OriginalName ?? _allTypes.FirstOrDefault(t => t.IsIncluded)?.OriginalName;
			else if (_currentMode == Mode.SystemFamily)
				sample = (ItemsGrid.SelectedItem as SystemTypeItem)?.OriginalName ?? _allSystemTypes.FirstOrDefault(t => t.IsIncluded)?.OriginalName;
			else
				sample = (ItemsGrid.SelectedItem as FamilyItem)?.OriginalName ?? _allFamilies.FirstOrDefault(f => f.IsIncluded)?.OriginalName;

			PrefixSuffixPreviewText.Text = sample != null ? prefix + sample + suffix : "—";
		}

		private void ApplyPrefixSuffixSelected_Click(object sender, RoutedEventArgs e)
		{
			// A null list passed below means the whole current list, as in
			// ApplyPrefixSuffixAll_Click.
			var selected = ItemsGrid.SelectedItems.Cast<object>().ToList();
			if (selected.Count == 0)
			{
				MessageBox.Show("Select rows in the grid first.", "No selection", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}
			ApplyPrefixSuffixToItems(selected);
		}

		private void ApplyPrefixSuffixAll_Click(object sender, RoutedEventArgs e)
		{
			ApplyPrefixSuffixToItems(null);
		}

		/// <summary>
		/// Adds the prefix and suffix to each element's current model name, not its computed code,
		/// for ticked and mapped items only; compliance and separators are not checked. Each item's
		/// failure is caught and logged, so one failure does not roll back the rest. Only an
		/// exception outside those loops rolls the batch back.
		/// </summary>
		private void ApplyPrefixSuffixToItems(System.Collections.Generic.List<object> selectedOnly)
		{
			string prefix = PrefixBox.Text;
			string suffix = SuffixBox.Text;
			// IsNullOrEmpty accepts a prefix or suffix made only of spaces.
			if (string.IsNullOrEmpty(prefix) && string.IsNullOrEmpty(suffix))
			{
				MessageBox.Show("Enter a Prefix, a Suffix, or both first.", "Nothing to apply", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			int count;
			string noun;
			switch (_currentMode)
			{
				case Mode.Family:
					// OfType drops selected rows of other item classes, so the count matches the
					// items renamed below.
					count = selectedOnly != null ? selectedOnly.OfType<FamilyItem>().Count(f => f.IsIncluded && f.IsMapped) : _allFamilies.Count(f => f.IsIncluded && f.IsMapped);
					noun = "families"; break;
				case Mode.Type:
					count = selectedOnly != null ? selectedOnly.OfType<TypeItem>().Count(t => t.IsIncluded && t.IsMapped) : _allTypes.Count(t => t.IsIncluded && t.IsMapped);
					noun = "types"; break;
				default:
					count = selectedOnly != null ? selectedOnly.OfType<SystemTypeItem>().Count(t => t.IsIncluded && t.IsMapped) : _allSystemTypes.Count(t => t.IsIncluded && t.IsMapped);
					noun = "system types"; break;
			}

			if (count == 0)
			{
				MessageBox.Show("Nothing to rename — no included, mapped rows in this scope.", "Nothing to apply", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			var answer = MessageBox.Show($"This will rename {count} {noun} by adding prefix/suffix to their CURRENT names.\n\nContinue?",
				"Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question);
			if (answer != MessageBoxResult.Yes) return;

			var results = new List<ElementNotice>();
			using (var tx = new Transaction(_doc, "PELBEZA - Apply Prefix/Suffix"))
			{
				tx.Start();
				try
				{
					if (_currentMode == Mode.Family)
					{
						var items = (selectedOnly != null ? selectedOnly.OfType<FamilyItem>().Where(f => f.IsIncluded && f.IsMapped) : _allFamilies.Where(f => f.IsIncluded && f.IsMapped)).ToList();
						// Here the snapshot is taken inside the transaction, just before the
						// renames.
						TakeUndoSnapshot(items.Select(f => (f.FamilyId, f.OriginalName)));
						foreach (FamilyItem item in items)
						{
							try
							{
								// Reads Name at apply time, so applying twice adds the prefix
								// twice, as in "X_X_Door".
								item.RevitFamily.Name = prefix + item.RevitFamily.Name + suffix;
								var entry = new ElementNotice();
								entry.Title = item.OriginalName;
								entry.Visible = true;
								results.Add(entry);
							}
							catch (Exception ex)
							{
								var entry = new ElementNotice();
								entry.Title = item.OriginalName;
								entry.Visible = false;
								entry.Label = ex.Message;
								results.Add(entry);
							}
						}
					}
					else if (_currentMode == Mode.Type)
					{
						var items = (selectedOnly != null ? selectedOnly.OfType<TypeItem>().Where(t => t.IsIncluded && t.IsMapped) : _allTypes.Where(t => t.IsIncluded && t.IsMapped)).ToList();
						TakeUndoSnapshot(items.Select(t => (t.TypeId, t.OriginalName)));
						foreach (TypeItem item in items)
						{
							try
							{
								item.RevitType.Name = prefix + item.RevitType.Name + suffix;
								var entry = new ElementNotice();
								entry.Title = item.OriginalName;
								entry.Visible = true;
								results.Add(entry);
							}
							catch (Exception ex)
							{
								var entry = new ElementNotice();
								entry.Title = item.OriginalName;
								entry.Visible = false;
								entry.Label = ex.Message;
								results.Add(entry);
							}
						}
					}
					else
					{
						var items = (selectedOnly != null ? selectedOnly.OfType<SystemTypeItem>().Where(t => t.IsIncluded && t.IsMapped) : _allSystemTypes.Where(t => t.IsIncluded && t.IsMapped)).ToList();
						TakeUndoSnapshot(items.Select(t => (t.TypeId, t.OriginalName)));
						foreach (SystemTypeItem item in items)
						{
							try
							{
								item.RevitType.Name = prefix + item.RevitType.Name + suffix;
								var entry = new ElementNotice();
								entry.Title = item.OriginalName;
								entry.Visible = true;
								results.Add(entry);
							}
							catch (Exception ex)
							{
								var entry = new ElementNotice();
								entry.Title = item.OriginalName;
								entry.Visible = false;
								entry.Label = ex.Message;
								results.Add(entry);
							}
						}
					}
					tx.Commit();
				}
				catch (Exception ex)
				{
					tx.RollBack();
					Notifier.ShowError("Naming Convention", "Rolled back — nothing was written to the model.", ex, _doc);
					return;
				}
			}

			// Uses the same Visible-as-success reading and log storage as ReportResultsAndRefresh.
			int ok = results.Count(r => r.Visible);
			int bad = results.Count(r => !r.Visible);
			_lastRunResults = results;
			ExportLogButton.IsEnabled = true;
			MessageBox.Show($"Done.\n\nRenamed: {ok}\nFailed: {bad}" + (bad > 0 ? "\n\nUse Export Log to see details." : ""),
				"Prefix/Suffix applied", MessageBoxButton.OK, bad > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
			Refresh_Click(this, new RoutedEventArgs());
		}
	}
}
