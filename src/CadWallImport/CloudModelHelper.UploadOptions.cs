/*
 * Carries the choices for one upload run through getter/setter method pairs, each pair named after
 * its field. The defaults are cloud mode, detaching with worksets preserved, saving as central,
 * and not overwriting.
 */
using Autodesk.Revit.DB;
using PELBEZA.Models;
using App.Resources;

namespace CadWallImport;

public static partial class CloudModelHelper
{
	public class UploadOptions
	{
		/// <summary>
		/// When true, the cloud target is used and LocalFolder is ignored. When false,
		/// OpenAndUploadModel requires a non-blank LocalFolder.
		/// </summary>
		private bool isCloud = true;

		private CloudDestination cloudTarget;

		private string localFolder = StringTable.cv();

		/// <summary>
		/// Used only when the source file is workshared or its header could not be read.
		/// </summary>
		private DetachFromCentralOption detachOption = DetachFromCentralOption.DetachAndPreserveWorksets;

		private bool saveAsCentral = true;

		private bool overwriteExisting;

		public bool IsCloud()
		{
			return isCloud;
		}

		public void IsCloud(bool value)
		{
			isCloud = value;
		}

		public CloudDestination CloudTarget()
		{
			return cloudTarget;
		}

		public void CloudTarget(CloudDestination value)
		{
			cloudTarget = value;
		}

		public string LocalFolder()
		{
			return localFolder;
		}

		public void LocalFolder(string value)
		{
			localFolder = value;
		}

		public DetachFromCentralOption DetachOption()
		{
			return detachOption;
		}

		public void DetachOption(DetachFromCentralOption value)
		{
			detachOption = value;
		}

		public bool SaveAsCentral()
		{
			return saveAsCentral;
		}

		public void SaveAsCentral(bool value)
		{
			saveAsCentral = value;
		}

		public bool OverwriteExisting()
		{
			return overwriteExisting;
		}

		public void OverwriteExisting(bool value)
		{
			overwriteExisting = value;
		}
	}
}
