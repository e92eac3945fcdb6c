/*
 * Reads, renames and creates worksets in a Revit document, and moves elements between them,
 * returning display rows or a count plus messages instead of throwing. GetWorksetRows first counts
 * elements per workset with CountElementsByWorkset and then builds one row per user workset.
 * GetWorksetElementRows needs a caller-supplied map from workset id value to name. RenameWorksets
 * and MoveElementsToWorkset each run every item inside one transaction and collect per-item
 * failures as messages. A static settings dictionary is shared by all instances and is replaced
 * only by ApplySettings or ResetSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PELBEZA.Models;

namespace WallSplitting
{
	public class WorksetService
	{
		/// <summary>
		/// Returns the live shared dictionary, not a copy, so a caller that edits it changes the
		/// settings for every instance.
		/// </summary>
		public static Dictionary<string, string> CurrentSettings
		{
			get
			{
				return WorksetService._settings;
			}
		}

		/// <summary>
		/// Builds a fresh four-entry map that uses the default case-sensitive key comparer, unlike
		/// the case-insensitive copy made by ApplySettings.
		/// </summary>
		private static Dictionary<string, string> CreateDefaultSettings()
		{
			return new Dictionary<string, string>
			{
				{
					StringTable.GetString2651(),
					StringTable.GetString3048()
				},
				{
					StringTable.GetString2653(),
					StringTable.CX()
				},
				{
					StringTable.GetString2655(),
					StringTable.GetStringAt1623()
				},
				{
					StringTable.StringAt615(),
					StringTable.StringAt616()
				}
			};
		}

		/// <summary>
		/// A null or empty map is ignored, so the current settings stay. Otherwise the entries are
		/// copied under OrdinalIgnoreCase, and two keys differing only by case make the constructor
		/// throw ArgumentException.
		/// </summary>
		public static void ApplySettings(Dictionary<string, string> rules)
		{
			if (rules != null && rules.Count != 0)
			{
				WorksetService._settings = new Dictionary<string, string>(rules, StringComparer.OrdinalIgnoreCase);
			}
		}

		public static void ResetSettings()
		{
			WorksetService._settings = WorksetService.CreateDefaultSettings();
		}

		/// <summary>
		/// Any exception while reading IsWorkshared is treated as not workshared, so callers get
		/// false instead of an error.
		/// </summary>
		public bool IsDocumentWorkshared(Document doc)
		{
			bool result;
			try
			{
				result = (doc != null && doc.IsWorkshared);
			}
			catch
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// A document that is not workshared yields an empty list. Counts are computed once before
		/// the loop, and a workset that throws while its row is built is left out.
		/// </summary>
		public List<WorksetRow> GetWorksetRows(Document doc)
		{
			List<WorksetRow> list = new List<WorksetRow>();
			List<WorksetRow> result;
			if (!this.IsDocumentWorkshared(doc))
			{
				result = list;
			}
			else
			{
				Dictionary<int, int> dictionary = this.CountElementsByWorkset(doc);
				foreach (Workset workset in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets())
				{
					try
					{
						int integerValue = workset.Id.IntegerValue;
						int elementCount;
						// A workset with no counted elements gets 0, because TryGetValue leaves
						// the default; with counts {3: 12}, workset 3 shows 12 and workset 4 shows
						// 0.
						dictionary.TryGetValue(integerValue, out elementCount);
						list.Add(new WorksetRow
						{
							WorksetIdValue = integerValue,
							Name = workset.Name,
							OriginalName = workset.Name,
							ElementCount = elementCount,
							Owner = (workset.Owner ?? StringTable.cv()),
							IsEditable = workset.IsEditable,
							IsOpen = workset.IsOpen
						});
					}
					catch
					{
					}
				}
				// The sort ignores case, so "arch" comes before "Struct".
				result = list.OrderBy((WorksetRow r) => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
			}
			return result;
		}

		/// <summary>
		/// Walks all non-type elements once. A failing element is skipped, and a failure of the
		/// collector itself returns whatever had been counted so far.
		/// </summary>
		private Dictionary<int, int> CountElementsByWorkset(Document doc)
		{
			Dictionary<int, int> dictionary = new Dictionary<int, int>();
			try
			{
				foreach (Element element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
				{
					try
					{
						int integerValue = element.WorksetId.IntegerValue;
						int count;
						// For example, three elements on workset 5 give {5: 3}.
						dictionary[integerValue] = (dictionary.TryGetValue(integerValue, out count) ? (count + 1) : 1);
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
			return dictionary;
		}

		/// <summary>
		/// Exceptions are caught per item, so the transaction is still committed with every rename
		/// that succeeded. Names that are already equal are skipped without a message.
		/// </summary>
		public ValueTuple<int, List<string>> RenameWorksets(Document doc, List<ValueTuple<int, string>> changes)
		{
			int renamed = 0;
			List<string> list = new List<string>();
			using (Transaction transaction = new Transaction(doc, StringTable.GetTableString3841()))
			{
				transaction.Start();
				foreach (ValueTuple<int, string> valueTuple in changes)
				{
					int worksetIdValue = valueTuple.Item1;
					string newName = valueTuple.Item2;
					try
					{
						WorksetId worksetId = new WorksetId(worksetIdValue);
						Workset workset = doc.GetWorksetTable().GetWorkset(worksetId);
						if (workset == null)
						{
							list.Add(StringTable.GetTableString3842() + worksetIdValue.ToString() + StringTable.GetStringAt1674());
						}
						else
						{
							// The comparison is ordinal, so changing "Walls" to "walls" counts as
							// a rename.
							if (!string.Equals(workset.Name, newName, StringComparison.Ordinal))
							{
								if (!workset.IsEditable)
								{
									// A workset that is not editable is reported with its owner,
									// or with fallback text when the owner is blank.
									list.Add(StringTable.StringAt598() + workset.Name + StringTable.GetTableString3843() + (string.IsNullOrWhiteSpace(workset.Owner) ? StringTable.CachedString1962() : workset.Owner) + StringTable.GetString3258());
								}
								else
								{
									WorksetTable.RenameWorkset(doc, worksetId, newName);
									renamed++;
								}
							}
						}
					}
					catch (Exception ex)
					{
						list.Add(StringTable.GetStringAt1675() + newName + StringTable.GetStringAt1574() + ex.Message);
					}
				}
				transaction.Commit();
			}
			return (renamed, list);
		}

		/// <summary>
		/// Returns null with error set for an empty name, a document that is not workshared, a
		/// duplicate name or any exception. The name is trimmed first, so "  A " becomes "A".
		/// </summary>
		public WorksetRow CreateWorkset(Document doc, string name, out string error)
		{
			error = null;
			name = (name ?? StringTable.cv()).Trim();
			WorksetRow result;
			if (string.IsNullOrEmpty(name))
			{
				error = StringTable.GetTableString3844();
				result = null;
			}
			else
			{
				if (!this.IsDocumentWorkshared(doc))
				{
					error = StringTable.CachedString1731();
					result = null;
				}
				else
				{
					try
					{
						if (!WorksetTable.IsWorksetNameUnique(doc, name))
						{
							error = StringTable.GetTableString3845() + name + StringTable.GetTableString3846();
							result = null;
						}
						else
						{
							using (Transaction transaction = new Transaction(doc, StringTable.GetTableString3847()))
							{
								transaction.Start();
								// The workset is read after the commit to fill the row; its
								// element count is 0 because it was just created.
								Workset workset = Workset.Create(doc, name);
								transaction.Commit();
								result = new WorksetRow
								{
									WorksetIdValue = workset.Id.IntegerValue,
									Name = workset.Name,
									OriginalName = workset.Name,
									ElementCount = 0,
									Owner = (workset.Owner ?? StringTable.cv()),
									IsEditable = workset.IsEditable,
									IsOpen = workset.IsOpen
								};
							}
						}
					}
					catch (Exception ex)
					{
						error = ex.Message;
						result = null;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Rows are made only for elements with a non-blank category and a workset parameter. An
		/// element whose Category getter throws is skipped through continue.
		/// </summary>
		public List<WorksetElementRow> GetWorksetElementRows(Document doc, Dictionary<int, string> wsNames)
		{
			List<WorksetElementRow> list = new List<WorksetElementRow>();
			List<WorksetElementRow> result;
			if (!this.IsDocumentWorkshared(doc))
			{
				result = list;
			}
			else
			{
				foreach (Element element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
				{
					try
					{
						if (element != null)
						{
							Category category;
							try
							{
								category = element.Category;
							}
							catch
							{
								continue;
							}
							if (category != null && !string.IsNullOrWhiteSpace(category.Name))
							{
								Parameter parameter = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
								if (parameter != null)
								{
									int integerValue = element.WorksetId.IntegerValue;
									string worksetName;
									// An id missing from wsNames leaves worksetName null, and the
									// row then gets the fallback string.
									wsNames.TryGetValue(integerValue, out worksetName);
									string type = StringTable.cv();
									string familyName = StringTable.cv();
									try
									{
										// When the type is missing or its name is empty, the row's
										// TypeName falls back to the element's own name.
										ElementType elementType = doc.GetElement(element.GetTypeId()) as ElementType;
										if (elementType != null)
										{
											type = elementType.Name;
											familyName = (elementType.FamilyName ?? StringTable.cv());
										}
									}
									catch
									{
									}
									string levelName = StringTable.cv();
									try
									{
										Level level = doc.GetElement(element.LevelId) as Level;
										if (level != null)
										{
											levelName = level.Name;
										}
									}
									catch
									{
									}
									// IsEditable mirrors whether the workset parameter is
									// writable, which is the same test MoveElementsToWorkset uses.
									list.Add(new WorksetElementRow
									{
										ElemId = element.Id,
										CategoryName = category.Name,
										FamilyName = familyName,
										TypeName = (string.IsNullOrEmpty(type) ? WorksetService.GetElementName(element) : type),
										LevelName = levelName,
										CurrentWorksetIdValue = integerValue,
										CurrentWorkset = (worksetName ?? StringTable.cv()),
										IsEditable = !parameter.IsReadOnly
									});
								}
							}
						}
					}
					catch
					{
					}
				}
				// Sorted by category, then family, then type, each ignoring case.
				result = list.OrderBy((WorksetElementRow r) => r.CategoryName, StringComparer.OrdinalIgnoreCase)
					.ThenBy((WorksetElementRow r) => r.FamilyName, StringComparer.OrdinalIgnoreCase)
					.ThenBy((WorksetElementRow r) => r.TypeName, StringComparer.OrdinalIgnoreCase)
					.ToList();
			}
			return result;
		}

		/// <summary>
		/// Never returns null: a null name or an exception gives the fallback string.
		/// </summary>
		private static string GetElementName(Element element)
		{
			string result;
			try
			{
				result = (element.Name ?? StringTable.cv());
			}
			catch
			{
				result = StringTable.cv();
			}
			return result;
		}

		/// <summary>
		/// All moves share one transaction. Missing elements and elements already on wsId are
		/// skipped without being counted. Elements whose workset parameter is absent or read-only
		/// are counted as unmovable, and exceptions are grouped by message text.
		/// </summary>
		public ValueTuple<int, List<string>> MoveElementsToWorkset(Document doc, List<ElementId> ids, int wsId)
		{
			int moved = 0;
			List<string> list = new List<string>();
			int unmovable = 0;
			Dictionary<string, int> dictionary = new Dictionary<string, int>();
			using (Transaction transaction = new Transaction(doc, StringTable.GetTableString3848()))
			{
				transaction.Start();
				foreach (ElementId elementId in ids)
				{
					try
					{
						Element element = doc.GetElement(elementId);
						if (element != null)
						{
							if (element.WorksetId.IntegerValue != wsId)
							{
								Parameter parameter = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
								if (parameter == null || parameter.IsReadOnly)
								{
									unmovable++;
								}
								else
								{
									// The parameter is set to the raw integer id of the target
									// workset.
									parameter.Set(wsId);
									moved++;
								}
							}
						}
					}
					catch (Exception ex)
					{
						string message = ex.Message;
						int seen;
						dictionary[message] = (dictionary.TryGetValue(message, out seen) ? (seen + 1) : 1);
					}
				}
				transaction.Commit();
			}
			if (unmovable > 0)
			{
				list.Add(unmovable.ToString() + StringTable.GetTableString3849());
			}
			// Only the ten most frequent distinct error messages are reported, each prefixed by
			// its count; 15 failures with one message and 2 with another give two lines, with 15
			// first.
			foreach (KeyValuePair<string, int> keyValuePair in dictionary.OrderByDescending((KeyValuePair<string, int> kv) => kv.Value).Take(10))
			{
				list.Add(keyValuePair.Value.ToString() + StringTable.GetTableString3850() + keyValuePair.Key);
			}
			return (moved, list);
		}

		public WorksetService()
		{
		}

		/// <summary>
		/// Filled with defaults when the type initializes, so CurrentSettings is never null;
		/// ApplySettings cannot set it to null either.
		/// </summary>
		private static Dictionary<string, string> _settings = WorksetService.CreateDefaultSettings();
	}
}
