/*
 * Supplies a failures processor that, once registered, deletes every warning and applies the
 * default resolution to each error that has one. Any exception is swallowed and processing still
 * continues.
 */
using Autodesk.Revit.DB;

namespace CadWallImport;

public static partial class CloudModelHelper
{
	private class FailureWarningSuppressor : IFailuresProcessor
	{
		public void Dismiss(Document document)
		{
		}

		public FailureProcessingResult ProcessFailures(FailuresAccessor failuresAccessor)
		{
			try
			{
				failuresAccessor.DeleteAllWarnings();
				System.Collections.Generic.IList<FailureMessageAccessor> failureMessages = failuresAccessor.GetFailureMessages(FailureSeverity.Error);
				foreach (FailureMessageAccessor item in failureMessages)
				{
					if (item.HasResolutions())
					{
						failuresAccessor.ResolveFailure(item);
					}
				}
			}
			catch
			{
			}
			return FailureProcessingResult.Continue;
		}
	}
}
