/*
 * Says whether an audit covers every phase or a single one; AuditScope defaults to AllPhases.
 */
namespace PELBEZA.Models
{
    public enum PhaseMode
    {
        AllPhases,
        OnePhase
    }
}
