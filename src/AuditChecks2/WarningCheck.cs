/*
 * Reads the document's warnings, groups them by failure definition and writes one finding per
 * group, with a row for each failing element that still resolves. GroupWarnings runs first and
 * merges messages, counting those with no definition or no element list. Run then notes those
 * counts and walks the groups, largest first, checking cancellation and the context budget before
 * each element. A group whose elements all fail to resolve, or which names none, gets a single
 * document-level row instead. Most Revit calls sit in empty catch blocks, so one failing message
 * or element only loses that piece of data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;
using WallSplitting;

namespace AuditChecks2
{
	public sealed class WarningCheck : AuditCheckBase
	{
		public override string Key
		{
			get
			{
				return StringTable.LoadString4986();
			}
		}

		public override string Title
		{
			get
			{
				return StringTable.GetStringAt1709();
			}
		}

		public override string Family
		{
			get
			{
				return StringTable.GetCachedString4621();
			}
		}

		public override string Describe(AuditRuleset ruleset)
		{
			return StringTable.LoadString4987();
		}

		/// <summary>
		/// Null context or writer ends the check silently, without marking the section skipped.
		/// </summary>
		public override void Run(AuditContext context, AuditSectionWriter writer)
		{
			if (context == null || writer == null)
			{
				return;
			}

			Document document = context.Doc;
			if (document == null)
			{
				writer.MarkSkipped(StringTable.LoadString4988());
				return;
			}

			IList<FailureMessage> warnings;
			try
			{
				warnings = document.GetWarnings();
			}
			catch (Exception ex)
			{
				writer.MarkSkipped(StringTable.LoadString4989() + ex.Message);
				return;
			}

			if (warnings == null || warnings.Count == 0)
			{
				return;
			}

			int undefinedCount = 0;
			int noElementCount = 0;
			// A null result means cancellation was already marked inside GroupWarnings.
			List<FailureGroup> list = GroupWarnings(context, writer, warnings, ref undefinedCount, ref noElementCount);
			if (list == null)
			{
				return;
			}

			if (undefinedCount > 0)
			{
				writer.AddNote(undefinedCount.ToString(StringTable.CachedString955()) + StringTable.LoadString4990());
			}

			if (noElementCount > 0)
			{
				writer.AddNote(noElementCount.ToString(StringTable.CachedString955()) + StringTable.LoadString4991());
			}

			// Total counts distinct element ids summed over groups, so an element named under two
			// definitions counts twice.
			int total = list.Sum((FailureGroup d) => d.ElementIds.Count);
			int processed = 0;
			int unresolved = 0;
			// Groups with more elements come first and ties go to more messages: A (3 ids, 5
			// messages), B (3 ids, 8 messages) and C (10 ids) run as C, B, A.
			foreach (FailureGroup group in list.OrderByDescending((FailureGroup d) => d.ElementIds.Count).ThenByDescending((FailureGroup d) => d.Count))
			{
				AuditFinding auditFinding = null;
				foreach (ElementId elementId in group.ElementIds)
				{
					if (context.ShouldCancel != null && context.ShouldCancel.Invoke())
					{
						writer.MarkCancelled();
						return;
					}
					// Processed counts elements already handled, resolved or not, so the skip note
					// shows how far the check got.
					if (context.OverBudget)
					{
						writer.MarkSkipped(string.Concat(new string[]
		{
			StringTable.GetCachedString4633(),
			processed.ToString(StringTable.CachedString955()),
			StringTable.StringAt661(),
			total.ToString(StringTable.CachedString955()),
			StringTable.LoadString4992()
		}));
						return;
					}
					processed++;
					// Progress is sent every 500 elements here and once more after the loop.
					if (processed % 500 == 0)
					{
						context.Progress(this.Title, 0, 0, processed, total);
					}

					Element element = null;
					try
					{
						element = document.GetElement(elementId);
					}
					catch
					{
					}

					// Ids that no longer resolve are tallied for one summary note rather than
					// producing rows.
					if (element == null)
					{
						unresolved++;
					}
					else
					{
						// The finding is created lazily on the first resolved element, so groups
						// without live elements never get an element-level finding.
						if (auditFinding == null)
						{
							auditFinding = CreateFinding(writer, group, SubjectKind.Element);
						}
						writer.AddRow(auditFinding, BuildElementRow(document, element, elementId, group));
					}
				}

				// Reached when the group named no elements or none resolved; the group then
				// becomes one document-level row.
				if (auditFinding == null)
				{
					AuditFinding documentFinding = CreateFinding(writer, group, SubjectKind.Document);
					writer.AddRow(documentFinding, BuildDocumentRow(document, group));
				}
			}

			if (unresolved > 0)
			{
				writer.AddNote(unresolved.ToString(StringTable.CachedString955()) + StringTable.LoadString4993());
			}

			context.Progress(this.Title, 0, 0, processed, total);
		}

		/// <summary>
		/// Groups keep first-seen order in the list, while the ordinal dictionary finds a group by
		/// its key.
		/// </summary>
		private static List<FailureGroup> GroupWarnings(AuditContext context, AuditSectionWriter writer, IList<FailureMessage> warnings, ref int undefinedCount, ref int noElementCount)
		{
			Dictionary<string, FailureGroup> dictionary = new Dictionary<string, FailureGroup>(StringComparer.Ordinal);
			List<FailureGroup> list = new List<FailureGroup>();
			foreach (FailureMessage failureMessage in warnings)
			{
				if (context.ShouldCancel != null && context.ShouldCancel.Invoke())
				{
					writer.MarkCancelled();
					return null;
				}

				if (failureMessage != null)
				{
					string key = null;
					try
					{
						FailureDefinitionId failureDefinitionId = failureMessage.GetFailureDefinitionId();
						if (failureDefinitionId != null)
						{
							key = failureDefinitionId.Guid.ToString(StringTable.GetCachedString2206());
						}
					}
					catch
					{
					}

					// Messages whose definition id is missing or unreadable all share one fallback
					// key, so they merge into a single group.
					if (string.IsNullOrEmpty(key))
					{
						key = StringTable.LoadString4994();
						undefinedCount++;
					}

					string description = null;
					try
					{
						description = failureMessage.GetDescriptionText();
					}
					catch
					{
					}

					// A severity that cannot be read is treated as a warning.
					AuditSeverity auditSeverity = MapSeverity(ReadSeverity(failureMessage));
					FailureGroup group;
					if (!dictionary.TryGetValue(key, out group))
					{
						group = new FailureGroup
						{
							DefinitionKey = key
						};
						dictionary[key] = group;
						list.Add(group);
					}

					// Count tracks messages, not elements; several messages naming one element
					// raise Count but add that element only once.
					group.Count++;
					// The group keeps the highest severity of its messages, compared by
					// AuditSeverity enum order and starting at Info.
					if (auditSeverity > group.Severity)
					{
						group.Severity = auditSeverity;
					}
					// The first non-blank description wins; later ones are ignored for the group
					// text.
					if (string.IsNullOrWhiteSpace(group.Description) && !string.IsNullOrWhiteSpace(description))
					{
						group.Description = description;
					}

					ICollection<ElementId> collection = null;
					try
					{
						collection = failureMessage.GetFailingElements();
					}
					catch
					{
					}

					// Only a null or throwing element list counts here; an empty collection does
					// not.
					if (collection == null)
					{
						noElementCount++;
					}
					else
					{
						foreach (ElementId elementId in collection)
						{
							if (!(elementId == null) && !(elementId == ElementId.InvalidElementId))
							{
								long idValue = ElementSelection.ToIdValue(elementId);
								// Ids of zero or below are dropped, and SeenIds stops duplicates
								// within this group. The per-element message is stored only on
								// first sight, so it is the first description naming that element.
								if (idValue > 0L && group.SeenIds.Add(idValue))
								{
									group.ElementIds.Add(elementId);
									if (!string.IsNullOrWhiteSpace(description))
									{
										group.MessagesById[idValue] = description;
									}
								}
							}
						}
					}
				}
			}

			return list;
		}

		private static AuditFinding CreateFinding(AuditSectionWriter writer, FailureGroup group, SubjectKind subject)
		{
			// GetOrAddFinding is keyed by the definition key; the evidence count is the group's
			// message count.
			AuditFinding auditFinding = writer.GetOrAddFinding(group.DefinitionKey, group.GetDisplayText(), subject, group.Severity);
			auditFinding.EvidenceCount = group.Count;
			auditFinding.EvidenceLabel = StringTable.LoadString4995();
			return auditFinding;
		}

		private static AuditRow BuildElementRow(Document document, Element element, ElementId elementId, FailureGroup group)
		{
			long idValue = ElementSelection.ToIdValue(elementId);
			string text;
			// Uses the message recorded for this element, falling back to the group's text.
			if (!group.MessagesById.TryGetValue(idValue, out text))
			{
				text = group.GetDisplayText();
			}
			AuditRow auditRow = new AuditRow
			{
				Subject = SubjectKind.Element,
				ElemIdValue = idValue,
				ElemIdText = ElementSelection.ToIdText(elementId),
				SubjectText = GetElementName(element, idValue),
				Severity = group.Severity,
				State = FindingState.Malformed,
				Confidence = MatchConfidence.Category,
				Reason = StringTable.LoadString4996()
	+ Shorten(text) + StringTable.LoadString4997(),
				Evidence = text,
				Where = StringTable.LoadString4998()
			};
			// Fills category, type, level and workset details before the default inclusion rule is
			// applied to the row.
			FillElementDetails(document, element, auditRow);
			auditRow.ApplyDefaultInclusion();
			return auditRow;
		}

		private static AuditRow BuildDocumentRow(Document document, FailureGroup group)
		{
			string text = null;
			try
			{
				text = document.Title;
			}
			catch
			{
			}
			// A blank or unreadable title uses a fixed table string.
			if (string.IsNullOrWhiteSpace(text))
			{
				text = StringTable.LoadString4935();
			}
			AuditRow auditRow = new AuditRow
			{
				Subject = SubjectKind.Document,
				ElemIdValue = 0L,
				SubjectText = text,
				Severity = group.Severity,
				State = FindingState.Unmeasurable,
				Confidence = MatchConfidence.Category,
				IsEditable = true,
				Reason = StringTable.LoadString4999() + group.Count.ToString(StringTable.CachedString955())
	+ StringTable.LoadString5000() + Shorten(group.GetDisplayText()) + StringTable.LoadString5001(),
				Evidence = group.GetDisplayText()
			};
			AuditRow auditRow2 = auditRow;
			auditRow2.ApplyDefaultInclusion();
			return auditRow2;
		}

		private static void FillElementDetails(Document document, Element element, AuditRow row)
		{
			Category category = null;
			try
			{
				category = element.Category;
			}
			catch
			{
			}
			// An element without a category is marked editable and gets no further details or
			// workset check.
			if (category == null)
			{
				row.IsEditable = true;
				return;
			}
			try
			{
				row.CategoryName = category.Name;
			}
			catch
			{
			}

			try
			{
				ElementType elementType = document.GetElement(element.GetTypeId()) as ElementType;
				if (elementType != null)
				{
					row.FamilyName = elementType.FamilyName;
					row.TypeName = elementType.Name;
				}
			}
			catch
			{
			}

			try
			{
				Level level = document.GetElement(element.LevelId) as Level;
				if (level != null)
				{
					row.LevelName = level.Name;
				}
			}
			catch
			{
			}

			try
			{
				row.WorksetName = ElementScope.GetWorksetName(document, element);
			}
			catch
			{
			}

			string text;
			// Editability and the lock holder both come from the workset check; its call is not
			// guarded like the lookups above.
			row.IsEditable = ElementScope.CanEditWorkset(element, out text);
			row.LockedBy = text;
		}

		private static FailureSeverity ReadSeverity(FailureMessage message)
		{
			try
			{
				return message.GetSeverity();
			}
			catch
			{
				return FailureSeverity.Warning;
			}
		}

		/// <summary>
		/// None maps to Info, Warning to Warning, and any other severity to Critical.
		/// </summary>
		private static AuditSeverity MapSeverity(FailureSeverity severity)
		{
			if (severity == FailureSeverity.None)
			{
				return AuditSeverity.Info;
			}
			if (severity == FailureSeverity.Warning)
			{
				return AuditSeverity.Warning;
			}
			return AuditSeverity.Critical;
		}

		private static string GetElementName(Element element, long idValue)
		{
			string text;
			try
			{
				text = element.Name;
				if (!string.IsNullOrWhiteSpace(text))
				{
					return text;
				}
			}
			catch
			{
			}

			// An unnamed element falls back to a table prefix plus its numeric id, such as the
			// prefix followed by 12345.
			text = StringTable.GetTableString4044();
			long id = idValue;
			return text + id.ToString();
		}

		private static string Shorten(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
			{
				return StringTable.GetStringAt1720();
			}
			text = text.Trim();
			// Text over 160 characters keeps its first 157 after trimming: a 200-character message
			// becomes 157 characters plus a table suffix.
			if (text.Length > 160)
			{
				return text.Substring(0, 157) + StringTable.GetString2434();
			}
			return text;
		}

		/// <summary>
		/// Collects the merged messages of one failure definition; SeenIds and ElementIds grow
		/// together, so ElementIds holds each positive id once.
		/// </summary>
		private sealed class FailureGroup
		{
			public string GetDisplayText()
			{
				if (!string.IsNullOrWhiteSpace(this.Description))
				{
					return this.Description;
				}
				// A real definition key is shown with a table prefix; only the fallback key gets a
				// fixed generic text.
				if (!(DefinitionKey == StringTable.LoadString4994()))
				{
					return StringTable.LoadString5005() + DefinitionKey;
				}
				return StringTable.LoadString5006();
			}

			public FailureGroup()
			{
				Severity = AuditSeverity.Info;
				ElementIds = new List<ElementId>();
				SeenIds = new HashSet<long>();
				MessagesById = new Dictionary<long, string>();
			}

			public string DefinitionKey;

			public string Description;

			public int Count;

			public AuditSeverity Severity;

			public readonly List<ElementId> ElementIds;

			public readonly HashSet<long> SeenIds;

			public readonly Dictionary<long, string> MessagesById;
		}
	}
}
