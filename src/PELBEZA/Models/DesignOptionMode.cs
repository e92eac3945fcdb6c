/*
 * Chooses which design options an audit's scope takes in; AuditScope defaults to
 * MainModelAndPrimary.
 */
namespace PELBEZA.Models
{
    public enum DesignOptionMode
    {
        MainModelAndPrimary,
        MainModelOnly,
        Everything
    }
}
