using PELBEZA.Models;

namespace PELBEZA.UI
{
    /// <summary>
    /// Severity values for XAML bindings that have no data item of their own.
    /// </summary>
    public static class HealthCheckSeverityNames
    {
        public static readonly HealthSeverity Critical = HealthSeverity.Critical;
    }
}
