/*
 * Collects everything one mirror run reports: counts and worst distances from the repair passes,
 * id texts the window can select, and lines of text from the checks after the run. The lists and
 * the copy-to-original map have no setter, so they exist from construction and are filled in
 * place. Summary reads only RolledBack, Mirrored, Rehosted and RefusedIdTexts.
 */
using System.Collections.Generic;

namespace PELBEZA.Models
{
    /// <summary>
    /// What one mirror run did: the copies, what was refused, and what the repair passes and the
    /// checks after the run found. Ids are kept as text, the way the window selects them.
    /// </summary>
    public sealed class MirrorApplyResult
    {
        /// <summary>
        /// When this is true, Summary ignores every other field and reports that nothing was
        /// mirrored.
        /// </summary>
        public bool RolledBack { get; set; }
        /// <summary>True when a refused batch was split to find the elements Revit refuses.</summary>
        public bool Bisected { get; set; }
        public int Mirrored { get; set; }
        public int Rehosted { get; set; }
        public int ReferencePlanesCreated { get; set; }
        /// <summary>
        /// RehostMisplaced is a count and RehostWorstMm keeps a single worst value; the same
        /// count-plus-worst pairing recurs for geometry, fixtures left alone, gaps and run ends.
        /// </summary>
        public int RehostMisplaced { get; set; }
        public double RehostWorstMm { get; set; }
        public int Vanished { get; set; }
        public int SalvagedComponents { get; set; }
        public int SalvagedElements { get; set; }

        /// <summary>
        /// Counters such as Mirrored are separate fields, and nothing here ties them to the lengths
        /// of these lists.
        /// </summary>
        public List<string> NewIdTexts { get; } = new List<string>();
        public List<string> RefusedIdTexts { get; } = new List<string>();
        public List<string> RebuiltIdTexts { get; } = new List<string>();
        /// <summary>
        /// Maps a copy's id text to its original's id text, using the default string comparer, so
        /// keys match case-sensitively.
        /// </summary>
        public Dictionary<string, string> CopyToOriginalIdText { get; } = new Dictionary<string, string>();
        public List<string> Failures { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();

        // Pairing of copies with their originals.
        public int PairsExact { get; set; }
        public int PairsLoose { get; set; }
        public int PairsUnmatched { get; set; }
        public int PairsAmbiguous { get; set; }

        public int WorksetsRestored { get; set; }
        public List<string> WorksetLines { get; } = new List<string>();

        // Coordinate repair.
        public int GeometryCorrected { get; set; }
        public int GeometryStillWrong { get; set; }
        public int GeometryTooShort { get; set; }
        public int GeometryFreed { get; set; }
        public int GeometryJointsCut { get; set; }
        public double GeometryWorstMm { get; set; }
        /// <summary>
        /// Fixtures left alone keep their own count, worst value and id list, apart from the
        /// geometry counters above.
        /// </summary>
        public int FixturesLeftAlone { get; set; }
        public double FixturesLeftAloneWorstMm { get; set; }
        public List<string> LeftAloneIdTexts { get; } = new List<string>();

        // Joints recorded on the originals and remade on the copies.
        public int JointsRecorded { get; set; }
        public int JointsIntact { get; set; }
        public int JointsRemade { get; set; }
        public int JointsNudged { get; set; }
        public int JointsUnmade { get; set; }
        public int JointsRefused { get; set; }
        public int JointsUnresolvable { get; set; }
        public int RepairRounds { get; set; }
        public List<string> UnjoinedIdTexts { get; } = new List<string>();

        // Why joints stayed open.
        public int OpenNoCopy { get; set; }
        public int OpenNoPort { get; set; }
        public int OpenPortOccupied { get; set; }
        public int OpenNotOpposed { get; set; }
        public int OpenPortTaken { get; set; }
        public int OpenAmbiguous { get; set; }
        public int OpenNothingRecorded { get; set; }
        public List<string> OpenPortReasons { get; } = new List<string>();
        public List<string> OpenPortExamples { get; } = new List<string>();

        public int SystemsNamed { get; set; }

        // Checks after the run.
        public int StackedOnAnotherCopy { get; set; }
        public int StackedAlreadyInOriginal { get; set; }
        public int StackedOnOriginal { get; set; }
        public List<string> StackedIdTexts { get; } = new List<string>();
        public int OriginalsLost { get; set; }
        public List<string> OriginalsLostIdTexts { get; } = new List<string>();
        public List<string> OriginalsLostLines { get; } = new List<string>();
        /// <summary>
        /// The census, gap and run-end checks each pair a count with lines of text, and gaps and
        /// run ends also keep the originals' id texts.
        /// </summary>
        public int CensusMissing { get; set; }
        public List<string> CensusLines { get; } = new List<string>();
        public int GapsNothingThere { get; set; }
        public int GapsDisplaced { get; set; }
        public double GapsWorstMm { get; set; }
        public List<string> GapLines { get; } = new List<string>();
        public List<string> GapOriginalIdTexts { get; } = new List<string>();
        public int RunEndsMissing { get; set; }
        public double RunEndsWorstMm { get; set; }
        public List<string> RunEndLines { get; } = new List<string>();
        public List<string> RunEndOriginalIdTexts { get; } = new List<string>();

        /// <summary>One line: what was mirrored, or that nothing was.</summary>
        public string Summary()
        {
            if (RolledBack) return "Nothing was mirrored: the run was rolled back.";
            // Example: Mirrored 12, Rehosted 0 and two refused ids give "Mirrored 12 element(s), 2
            // refused by Revit.", because a zero count leaves its clause out.
            return "Mirrored " + Mirrored + " element(s)"
                + (Rehosted > 0 ? ", " + Rehosted + " re-hosted" : "")
                + (RefusedIdTexts.Count > 0 ? ", " + RefusedIdTexts.Count + " refused by Revit" : "")
                + ".";
        }
    }
}
