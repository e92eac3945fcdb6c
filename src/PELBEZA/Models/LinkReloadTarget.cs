using System;

namespace PELBEZA.Models
{
    /// <summary>
    /// Where a link should be reloaded FROM: either a cloud model version,
    /// identified by its project and model GUIDs, or a local file path.
    /// </summary>
    public class LinkReloadTarget
    {
        public string Name { get; set; } = "";

        /// <summary>
        /// Human-readable location. For a cloud target this is a breadcrumb,
        /// "Hub › Project › Folder › path › file".
        /// </summary>
        public string Location { get; set; } = "";

        /// <summary>ACC/BIM360 region, "US" by default.</summary>
        public string Region { get; set; } = "US";

        /// <summary>Local file path, for a target that is not in the cloud.</summary>
        public string LocalPath { get; set; } = "";

        public bool IsCloud { get; set; }

        /// <summary>The ACC project this model version belongs to.</summary>
        public Guid ProjectGuid { get; set; }

        /// <summary>The ACC model version.</summary>
        public Guid ModelGuid { get; set; }

        /// <summary>
        /// Identity for "is this the same place" comparisons.
        /// </summary>
        public string Key
        {
            get
            {
                // A cloud identity is made from the two GUIDs only. Region, name and path play no
                // part, and "D" gives the same hyphenated text every time.
                if (IsCloud) return "cloud|" + ProjectGuid.ToString("D") + "|" + ModelGuid.ToString("D");
                // Lower-cased so that paths differing only in case compare equal. A null path
                // gives "file|".
                return "file|" + (LocalPath ?? "").ToLowerInvariant();
            }
        }

        public string KindText => IsCloud ? "ACC" : "Local";

        /// <summary>
        /// The location, shortened to its last two parts. Both "›" and "\" are
        /// recognised as separators.
        /// </summary>
        public string ShortLocation
        {
            get
            {
                var loc = Location ?? "";
                // "›" is used if it appears anywhere in the text. Otherwise only backslashes split
                // the path, so a forward-slash path comes back whole.
                char sep = loc.IndexOf('›') >= 0 ? '›' : '\\';
                var parts = loc.Split(new[] { sep }, StringSplitOptions.RemoveEmptyEntries);
                // Two parts or fewer are returned whole.
                if (parts.Length <= 2) return loc.Trim();
                // For example, "Hub › Proj › Folder › a.rvt" gives "… › Folder › a.rvt".
                return "… " + sep + " " + parts[parts.Length - 2].Trim() + " " + sep + " " + parts[parts.Length - 1].Trim();
            }
        }

        public override string ToString() => Name + "  ·  " + Location;
    }
}
