namespace PELBEZA.Models
{
    /// <summary>
    /// How the values of a schedule column are stored: whole numbers, numbers or text.
    /// </summary>
    public enum ScheduleValueKind
    {
        Text,
        Number,
        Integer
    }
}
