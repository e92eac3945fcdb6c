/*
 * Declares five enums of modes, size classes, phases and alignment sides; none sets explicit
 * values, so each member's number follows declaration order from zero.
 */
namespace Alignment
{
    public enum ToneMode
    {
        Standard,
        Compact
    }

    public enum ViewMode
    {
        Standard,
        Compact,
        Hidden,
        Shown
    }

    public enum SizeClass
    {
        Small,
        Medium,
        Large
    }

    public enum Phase
    {
        Start,
        Middle,
        End
    }

    public enum AlignMode
    {
        Left,
        Right
    }
}
