/*
 * Moves Revit model files to a cloud destination or a local folder, and keeps the settings that go
 * with that. BuildUploadRows summarizes candidate files from their header, transmission data and
 * size. OpenAndUploadModel then opens one row's file with all worksets closed. It either saves the
 * model to the cloud target, enabling cloud worksharing when possible, or hands it to
 * SaveToLocalFolder, and it closes the document in every case. RegisterFailureHandler installs the
 * warning suppressor application-wide and UnregisterFailureHandler removes it. Saved destinations
 * and the account id persist through UserSettings as delimited text, and AppendLogEntry writes
 * lines to a log file under the application data folder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using App.Resources;
using Alignment;

namespace CadWallImport;

public static partial class CloudModelHelper
{
	/// <summary>Storage key for the selected account id.</summary>
	public const string AccountIdKey = "accAccountId";

	/// <summary>Storage key for the saved destination list.</summary>
	public const string DestinationsKey = "accDestinations";

	/// <summary>Storage key for the last browsed folder.</summary>
	public const string LastFolderKey = "accLastFolder";

	/// <summary>Storage key for the local-mode output folder.</summary>
	public const string LocalOutFolderKey = "accLocalOutFolder";

	/// <summary>
	/// Separates the five fields of one saved destination: name, account id, project id, folder id
	/// and region.
	/// </summary>
	private const char FieldSeparator = '|';
	/// <summary>
	/// Separates saved destinations. Sanitize replaces both separators in free-text fields so that
	/// a stored entry cannot split in the wrong place.
	/// </summary>
	private const char EntrySeparator = ';';

	/// <summary>
	/// Holds the registered suppressor instance. It is reset to null when registration throws and
	/// after unregistering.
	/// </summary>
	private static IFailuresProcessor failuresProcessor;

	/// <summary>
	/// Pulls the account GUID and the project name out of a pasted link using two regular
	/// expressions, then guesses the region. It returns false with a message when the link is
	/// blank, when no GUID parses from the first pattern's first group, when the second pattern
	/// does not match, or when the project name lacks a required marker text. Every out value is
	/// set first so that callers see defined values on failure.
	/// </summary>
	public static bool TryParseCloudLink(string link, out Guid accountId, out string projectName, out string region, out string error)
	{
		accountId = Guid.Empty;
		projectName = StringTable.cv();
		region = StringTable.cv();
		error = StringTable.cv();
		if (string.IsNullOrWhiteSpace(link))
		{
			error = StringTable.CachedString860();
			return false;
		}
		// Trimmed so that surrounding whitespace affects neither the regex matches nor the region
		// guess.
		link = link.Trim();
		Match match = Regex.Match(link, StringTable.CachedString861(), RegexOptions.IgnoreCase);
		if (!match.Success || !Guid.TryParse(match.Groups[1].Value, out accountId))
		{
			error = StringTable.CachedString862();
			return false;
		}
		Match match2 = Regex.Match(link, StringTable.CachedString863(), RegexOptions.IgnoreCase);
		if (!match2.Success)
		{
			error = StringTable.CachedString864();
			return false;
		}
		// Percent-escapes in the captured project name are decoded. If decoding throws, the raw
		// captured text is kept.
		try
		{
			projectName = Uri.UnescapeDataString(match2.Groups[1].Value);
		}
		catch
		{
			projectName = match2.Groups[1].Value;
		}
		if (projectName.IndexOf(StringTable.CachedString865(), StringComparison.OrdinalIgnoreCase) < 0)
		{
			error = StringTable.CachedString866() + projectName + StringTable.CachedString867();
			return false;
		}
		region = GuessRegion(link, projectName);
		return true;
	}

	/// <summary>
	/// Searches the project name and the link, joined by a separator, for either of two markers,
	/// ignoring case. A hit on either marker gives the same region value; otherwise the default
	/// region StringTable.StringAt456 is returned, which is the same default used elsewhere when a
	/// region is missing.
	/// </summary>
	private static string GuessRegion(string link, string projectName)
	{
		string text = projectName + StringTable.StringAt698() + link;
		if (text.IndexOf(StringTable.CachedString868(), StringComparison.OrdinalIgnoreCase) >= 0)
		{
			return StringTable.CachedString869();
		}
		if (text.IndexOf(StringTable.CachedString870(), StringComparison.OrdinalIgnoreCase) >= 0)
		{
			return StringTable.CachedString869();
		}
		return StringTable.StringAt456();
	}

	/// <summary>
	/// Builds a destination from an open cloud model's hub, project and folder ids so that it can
	/// be reused as an upload target. It returns null with an error for a null document, a model
	/// that is not in the cloud, an incomplete result, or any exception from the API calls, in
	/// which case the exception's type name and message become the error.
	/// </summary>
	public static CloudDestination ToCloudDestination(Document document, out string error)
	{
		error = StringTable.cv();
		if (document == null)
		{
			error = StringTable.StringAt701();
			return null;
		}
		try
		{
			if (!document.IsModelInCloud)
			{
				error = StringTable.CachedString871();
				return null;
			}
			CloudDestination cloudDestination = new CloudDestination
			{
				AccountId = ParseGuidOrEmpty(document.GetHubId()),
				ProjectId = ParseGuidOrEmpty(document.GetProjectId()),
				FolderId = document.GetCloudFolderId(true) ?? StringTable.cv(),
				Name = document.Title ?? StringTable.CachedString872()
			};
			// The region lookup has its own try block, so a failure there only falls back to the
			// default region instead of losing the whole destination. A null or blank region
			// leaves Region as CloudDestination initializes it.
			try
			{
				ModelPath cloudModelPath = document.GetCloudModelPath();
				if (cloudModelPath != null && !string.IsNullOrWhiteSpace(cloudModelPath.Region))
				{
					cloudDestination.Region = cloudModelPath.Region;
				}
			}
			catch
			{
				cloudDestination.Region = StringTable.StringAt456();
			}
			// The error message includes the account, project and folder values that were read, so
			// the one that made the destination incomplete can be seen.
			if (!cloudDestination.IsComplete)
			{
				error = StringTable.CachedString873() + cloudDestination.AccountId.ToString() + StringTable.CachedString874() + cloudDestination.ProjectId.ToString() + StringTable.CachedString875() + cloudDestination.FolderId + StringTable.CachedString876();
				return null;
			}
			return cloudDestination;
		}
		catch (Exception ex2)
		{
			error = ex2.GetType().Name + StringTable.D() + ex2.Message;
			return null;
		}
	}

	/// <summary>
	/// Returns Guid.Empty for null, blank or unparsable text, so callers can compare against Empty
	/// instead of handling exceptions. After trimming, text that starts with the
	/// StringTable.StringAt447 value loses its first two characters before parsing.
	/// </summary>
	public static Guid ParseGuidOrEmpty(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return Guid.Empty;
		}
		text = text.Trim();
		if (text.StartsWith(StringTable.StringAt447(), StringComparison.OrdinalIgnoreCase))
		{
			text = text.Substring(2);
		}
		if (!Guid.TryParse(text, out var result))
		{
			return Guid.Empty;
		}
		return result;
	}

	/// <summary>
	/// Reads a model file's header without opening the model. When Extract returns null or throws,
	/// Extracted stays false and every other field keeps its default, so GetStatusText reports an
	/// unknown state rather than failing. A null user name or central path becomes the empty
	/// default.
	/// </summary>
	public static FileInfoSummary ReadFileInfoSummary(string path)
	{
		FileInfoSummary summary = new FileInfoSummary();
		try
		{
			using BasicFileInfo basicFileInfo = BasicFileInfo.Extract(path);
			if (basicFileInfo == null)
			{
				return summary;
			}
			summary.Extracted = true;
			summary.IsWorkshared = basicFileInfo.IsWorkshared;
			summary.IsCentral = basicFileInfo.IsCentral;
			summary.IsLocal = basicFileInfo.IsLocal;
			summary.Username = basicFileInfo.Username ?? StringTable.cv();
			summary.CentralPath = basicFileInfo.CentralPath ?? StringTable.cv();
		}
		catch
		{
		}
		return summary;
	}

	/// <summary>
	/// Counts only Revit links among the file's external references, using each reference's
	/// last-saved data. It returns -1 when the file has no transmission data or when reading
	/// throws, which lets callers tell an unknown count apart from zero links.
	/// </summary>
	public static int CountExternalReferences(string path)
	{
		try
		{
			TransmissionData transmissionData = TransmissionData.ReadTransmissionData(ModelPathUtils.ConvertUserVisiblePathToModelPath(path));
			if (transmissionData == null)
			{
				return -1;
			}
			int linkCount = 0;
			foreach (ElementId allExternalFileReferenceId in transmissionData.GetAllExternalFileReferenceIds())
			{
				ExternalFileReference lastSavedReferenceData = transmissionData.GetLastSavedReferenceData(allExternalFileReferenceId);
				if (lastSavedReferenceData != null && lastSavedReferenceData.ExternalFileReferenceType == ExternalFileReferenceType.RevitLink)
				{
					linkCount++;
				}
			}
			return linkCount;
		}
		catch
		{
			return -1;
		}
	}

	/// <summary>
	/// Makes one display row for each non-blank path, and returns an empty list for null input.
	/// Each row gets the file name, the size in megabytes, the link count and the header status.
	/// Read failures become placeholder text instead of exceptions, so one unreadable file does not
	/// stop the rest.
	/// </summary>
	public static List<CloudUploadRow> BuildUploadRows(IEnumerable<string> paths)
	{
		List<CloudUploadRow> list = new List<CloudUploadRow>();
		if (paths == null)
		{
			return list;
		}
		foreach (string item in paths)
		{
			if (string.IsNullOrWhiteSpace(item))
			{
				continue;
			}
			CloudUploadRow cloudUploadRow = new CloudUploadRow
			{
				FullPath = item,
				FileName = Path.GetFileName(item)
			};
			try
			{
				FileInfo fileInfo = new FileInfo(item);
				// The size is the byte count divided by 1048576 (2^20) and formatted with the
				// invariant culture; for example, 5242880 bytes gives 5 before formatting. A
				// missing file gets its own text instead of a size.
				cloudUploadRow.SizeText = ((!fileInfo.Exists) ? StringTable.CachedString877() : (fileInfo.Length / 1048576.0).ToString(StringTable.StringAt643(), CultureInfo.InvariantCulture) + StringTable.CachedString878());
			}
			catch
			{
				cloudUploadRow.SizeText = StringTable.StringAt672();
			}
			int linkCount = CountExternalReferences(item);
			// A negative count is shown with the same unknown text used for size failures and
			// unread headers.
			cloudUploadRow.LinkText = ((linkCount < 0) ? StringTable.StringAt672() : linkCount.ToString(CultureInfo.InvariantCulture));
			cloudUploadRow.KindText = ReadFileInfoSummary(item).GetStatusText();
			list.Add(cloudUploadRow);
		}
		return list;
	}

	/// <summary>
	/// Opens one row's model and saves it to the chosen destination, returning a status text. Bad
	/// arguments throw InvalidOperationException before anything is opened, and a missing file
	/// throws FileNotFoundException. Errors from opening or saving reach the caller, but the
	/// document is still closed without saving in the finally block.
	/// </summary>
	public static string OpenAndUploadModel(Autodesk.Revit.ApplicationServices.Application application, UploadOptions options, CloudUploadRow row)
	{
		if (application == null)
		{
			throw new InvalidOperationException(StringTable.DG());
		}
		if (options == null)
		{
			throw new InvalidOperationException(StringTable.CachedString879());
		}
		if (options.IsCloud())
		{
			if (options.CloudTarget() == null || !options.CloudTarget().IsComplete)
			{
				throw new InvalidOperationException(StringTable.CachedString880());
			}
		}
		else if (string.IsNullOrWhiteSpace(options.LocalFolder()))
		{
			throw new InvalidOperationException(StringTable.CachedString881());
		}
		if (row == null)
		{
			throw new InvalidOperationException(StringTable.CachedString882());
		}
		if (!File.Exists(row.FullPath))
		{
			throw new FileNotFoundException(StringTable.CachedString883(), row.FullPath);
		}
		ModelPath modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(row.FullPath);
		FileInfoSummary summary = ReadFileInfoSummary(row.FullPath);
		// Auditing is off, locals opened by the wrong user and schema conflicts are tolerated, and
		// foreign files are opened. Detaching is skipped only when the header was read and shows a
		// non-workshared model; if the header could not be read, the configured detach option is
		// used.
		OpenOptions openOptions = new OpenOptions
		{
			Audit = false,
			AllowOpeningLocalByWrongUser = true,
			IgnoreExtensibleStorageSchemaConflict = true,
			OpenForeignOption = OpenForeignOption.Open,
			DetachFromCentralOption = ((summary.Extracted && !summary.IsWorkshared) ? DetachFromCentralOption.DoNotDetach : options.DetachOption())
		};
		// Opens with every workset closed, so no workset content is loaded for the save.
		openOptions.SetOpenWorksetsConfiguration(new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets));
		Document document = application.OpenDocumentFile(modelPath, openOptions);
		if (document == null)
		{
			throw new InvalidOperationException(StringTable.CachedString884());
		}
		try
		{
			if (!options.IsCloud())
			{
				return SaveToLocalFolder(document, options, row);
			}
			string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(row.FullPath);
			// The cloud model takes the source file's name without its extension.
			document.SaveAsCloudModel(options.CloudTarget().AccountId, options.CloudTarget().ProjectId, options.CloudTarget().FolderId, fileNameWithoutExtension);
			// If the model is already workshared in the cloud after the first save, the job is
			// done. Otherwise cloud worksharing is enabled when allowed and the model is saved
			// again. The returned text tells apart a workshared success, a cloud model that is not
			// workshared, and a model that is not in the cloud.
			if (document.IsWorkshared && document.IsModelInCloud)
			{
				return StringTable.CachedString885();
			}
			if (document.CanEnableCloudWorksharing())
			{
				document.EnableCloudWorksharing();
				document.SaveCloudModel();
				if (document.IsWorkshared && document.IsModelInCloud)
				{
					return StringTable.CachedString885();
				}
				return StringTable.CachedString886();
			}
			if (document.IsModelInCloud)
			{
				return StringTable.CachedString888();
			}
			return StringTable.CachedString887();
		}
		finally
		{
			// Close errors are swallowed so they cannot replace the result or the exception from
			// the try block.
			try
			{
				document.Close(false);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Saves the open document into the local folder under the source file's name, creating the
	/// folder first. It refuses to write over the source itself, comparing full paths without
	/// regard to case, and refuses an existing target unless overwriting is set. With
	/// SaveAsCentral, a model that is not workshared is made workshared when allowed, using two
	/// workset names from StringTable, and then saved as central. The returned text names the path
	/// taken, followed by the target path.
	/// </summary>
	private static string SaveToLocalFolder(Document document, UploadOptions options, CloudUploadRow row)
	{
		Directory.CreateDirectory(options.LocalFolder());
		string text = Path.Combine(options.LocalFolder(), Path.GetFileName(row.FullPath));
		if (string.Equals(Path.GetFullPath(text), Path.GetFullPath(row.FullPath), StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidOperationException(StringTable.CachedString889());
		}
		if (!options.OverwriteExisting() && File.Exists(text))
		{
			throw new InvalidOperationException(StringTable.CachedString890());
		}
		SaveAsOptions saveAsOptions = new SaveAsOptions
		{
			OverwriteExistingFile = options.OverwriteExisting(),
			Compact = false
		};
		string result;
		if (options.SaveAsCentral())
		{
			if (!document.IsWorkshared && document.CanEnableWorksharing())
			{
				document.EnableWorksharing(StringTable.CachedString891(), StringTable.CachedString892());
			}
			if (document.IsWorkshared)
			{
				saveAsOptions.SetWorksharingOptions(new WorksharingSaveAsOptions
				{
					SaveAsCentral = true
				});
				result = StringTable.CachedString893();
			}
			else
			{
				result = StringTable.CachedString894();
			}
		}
		else
		{
			result = (document.IsWorkshared ? StringTable.CachedString896() : StringTable.CachedString895());
		}
		document.SaveAs(ModelPathUtils.ConvertUserVisiblePathToModelPath(text), saveAsOptions);
		return result + StringTable.CachedString897() + text;
	}

	/// <summary>
	/// Installs the suppressor application-wide through the static Revit call, so later
	/// transactions have their warnings dropped until UnregisterFailureHandler runs. A registration
	/// failure leaves the field null and is not reported.
	/// </summary>
	public static void RegisterFailureHandler()
	{
		try
		{
			failuresProcessor = new FailureWarningSuppressor();
			Autodesk.Revit.ApplicationServices.Application.RegisterFailuresProcessor(failuresProcessor);
		}
		catch
		{
			failuresProcessor = null;
		}
	}

	public static void UnregisterFailureHandler()
	{
		try
		{
			// Passing null clears the registered processor. The field is reset even when this call
			// throws.
			Autodesk.Revit.ApplicationServices.Application.RegisterFailuresProcessor(null);
		}
		catch
		{
		}
		failuresProcessor = null;
	}

	/// <summary>
	/// Appends one line holding a timestamp, the category and the message, joined by the same
	/// separator, to a log file under the application data folder, creating the folder as needed.
	/// Two texts in the message are replaced before writing. The file is written as UTF-8 without a
	/// byte order mark, and any failure is ignored so that logging never interrupts the caller.
	/// </summary>
	public static void AppendLogEntry(string category, string message)
	{
		try
		{
			string text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.d());
			Directory.CreateDirectory(text);
			File.AppendAllText(Path.Combine(text, StringTable.CachedString898()), DateTime.Now.ToString(StringTable.CachedString899(), CultureInfo.InvariantCulture) + StringTable.CachedString900() + category + StringTable.CachedString900() + (message ?? StringTable.cv()).Replace(StringTable.CachedString901(), StringTable.StringAt698()).Replace(StringTable.CachedString902(), StringTable.StringAt698()) + Environment.NewLine, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
		}
		catch
		{
		}
	}

	/// <summary>
	/// Builds the same path that AppendLogEntry writes to, or returns the empty default if building
	/// it throws.
	/// </summary>
	public static string GetLogFilePath()
	{
		try
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.d(), StringTable.CachedString898());
		}
		catch
		{
			return StringTable.cv();
		}
	}

	/// <summary>
	/// Reads the stored account id through ParseGuidOrEmpty, so a missing or malformed value gives
	/// Guid.Empty.
	/// </summary>
	public static Guid GetStoredAccountId()
	{
		return ParseGuidOrEmpty(UserSettings.GetValue(StringTable.CachedString903(), StringTable.cv()));
	}

	/// <summary>
	/// Guid.Empty is stored as the empty default, which reads back as Guid.Empty.
	/// </summary>
	public static void SetStoredAccountId(Guid accountId)
	{
		UserSettings.SetValue(StringTable.CachedString903(), (accountId == Guid.Empty) ? StringTable.cv() : accountId.ToString());
	}

	/// <summary>
	/// Parses the stored destination text, splitting entries on ';' and fields on '|'. Blank
	/// entries, entries with fewer than five fields and destinations that are not IsComplete are
	/// dropped. Fields after the fifth are ignored, and a blank region falls back to the default;
	/// for example, 'Site|&lt;guid&gt;|&lt;guid&gt;|folder|' loads with the default region. An
	/// exception returns whatever was parsed up to that point.
	/// </summary>
	public static List<CloudDestination> LoadSavedDestinations()
	{
		List<CloudDestination> list = new List<CloudDestination>();
		try
		{
			string stored = UserSettings.GetValue(StringTable.CachedString904(), StringTable.cv());
			if (string.IsNullOrWhiteSpace(stored))
			{
				return list;
			}
			string[] entries = stored.Split(new char[1] { EntrySeparator }, StringSplitOptions.None);
			foreach (string entry in entries)
			{
				if (string.IsNullOrWhiteSpace(entry))
				{
					continue;
				}
				string[] fields = entry.Split(new char[1] { FieldSeparator }, StringSplitOptions.None);
				if (fields.Length >= 5)
				{
					CloudDestination cloudDestination = new CloudDestination
					{
						Name = fields[0],
						AccountId = ParseGuidOrEmpty(fields[1]),
						ProjectId = ParseGuidOrEmpty(fields[2]),
						FolderId = fields[3],
						Region = (string.IsNullOrWhiteSpace(fields[4]) ? StringTable.StringAt456() : fields[4])
					};
					if (cloudDestination.IsComplete)
					{
						list.Add(cloudDestination);
					}
				}
			}
		}
		catch
		{
		}
		return list;
	}

	/// <summary>
	/// Writes the inverse of LoadSavedDestinations and replaces the whole stored value. Null and
	/// incomplete destinations are skipped, the ids are written in Guid's default format, and the
	/// name, folder and region pass through Sanitize. A null sequence throws inside the try block,
	/// so nothing is saved.
	/// </summary>
	public static void SaveDestinations(IEnumerable<CloudDestination> destinations)
	{
		try
		{
			StringBuilder stringBuilder = new StringBuilder();
			foreach (CloudDestination item in destinations)
			{
				if (item != null && item.IsComplete)
				{
					if (stringBuilder.Length > 0)
					{
						stringBuilder.Append(EntrySeparator);
					}
					stringBuilder.Append(Sanitize(item.Name)).Append(FieldSeparator).Append(item.AccountId).Append(FieldSeparator)
						.Append(item.ProjectId)
						.Append(FieldSeparator)
						.Append(Sanitize(item.FolderId))
						.Append(FieldSeparator)
						.Append(Sanitize(item.Region));
				}
			}
			UserSettings.SetValue(StringTable.CachedString904(), stringBuilder.ToString());
		}
		catch
		{
		}
	}

	/// <summary>
	/// Replaces each separator with a space and trims; for example, 'A|B; ' becomes 'A B'. Null
	/// becomes the empty default.
	/// </summary>
	private static string Sanitize(string value)
	{
		return (value ?? StringTable.cv()).Replace(FieldSeparator, ' ').Replace(EntrySeparator, ' ').Trim();
	}
}
