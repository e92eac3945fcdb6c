/*
 * Holds what ReadFileInfoSummary reads from a model file's header and turns it into one status
 * label. GetStatusText checks in this order: whether the header could be read, whether the model
 * is workshared, whether it is central, and then whether a user name is set, which is appended to
 * the label.
 */
using App.Resources;

namespace CadWallImport;

public static partial class CloudModelHelper
{
	public class FileInfoSummary
	{
		public bool Extracted;

		public bool IsWorkshared;

		public bool IsCentral;

		public bool IsLocal;

		public string Username = StringTable.cv();

		public string CentralPath = StringTable.cv();

		public string GetStatusText()
		{
			if (!Extracted)
			{
				return StringTable.StringAt672();
			}
			if (!IsWorkshared)
			{
				return StringTable.GetCachedString4420();
			}
			if (IsCentral)
			{
				return StringTable.GetCachedString4421();
			}
			if (!string.IsNullOrWhiteSpace(Username))
			{
				return StringTable.GetCachedString4422() + Username;
			}
			return StringTable.GetCachedString4423();
		}
	}
}
