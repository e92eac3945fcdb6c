/*
 * Groups one run's file row, checks, elements, locations and metadata. Every member starts
 * non-null and empty, so callers can add to the lists at once.
 */
using System.Collections.Generic;

namespace PELBEZA.Models
{
    public class PbiRun
    {
        public PbiFileRow           File      { get; set; } = new PbiFileRow();
        public List<PbiCheck>       Checks    { get; set; } = new List<PbiCheck>();
        public List<PbiElement>     Elements  { get; set; } = new List<PbiElement>();
        public List<PbiLocation>    Locations { get; set; } = new List<PbiLocation>();
        public PbiMeta              Meta      { get; set; } = new PbiMeta();
    }
}
