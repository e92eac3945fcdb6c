/*
 * Pairs a host state with host and link names, and IsDefect is true only for NoHost, HostDeleted
 * and OrphanedNested.
 */
namespace PELBEZA.Models
{
    public class HostVerdict
    {
        public HostState State { get; set; }
        public string HostDescription { get; set; }
        public string LinkName { get; set; }

        public bool IsDefect
        {
            get
            {
                return State == HostState.NoHost
                    || State == HostState.HostDeleted
                    || State == HostState.OrphanedNested;
            }
        }
    }
}
