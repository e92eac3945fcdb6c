namespace PELBEZA.Models
{
    /// <summary>Why a hosted family instance is reported.</summary>
    public enum HostState
    {
        NoHost,
        HostDeleted,
        HostInLink,
        OrphanedNested
    }
}
