namespace PELBEZA.Models
{
    /// <summary>
    /// One CAD instance shown in the Project's dropdown.
    /// </summary>
    public sealed class CadLinkInfo
    {
        public string Name = "";            // e.g. Arch_F01_AREA1-DWG
        public string FileName = "";        // e.g. Arch_F01_AREA1-DWG.dwg
        public long InstanceIdValue;        // ElementId.Value
        public bool IsLinked;               // true = CAD link, false = imported CAD file

        public string DisplayText
        {
            get
            {
                // The file name is appended only when it differs, e.g. Name "Plan" with FileName
                // "Plan.dwg" shows "Plan   (Plan.dwg)".
                if (string.IsNullOrEmpty(FileName) || FileName == Name)
                    return Name;
                return Name + "   (" + FileName + ")";
            }
        }

        public override string ToString() { return DisplayText; }
    }
}
