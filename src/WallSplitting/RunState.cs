/*
 * Records whether a check run finished and how many elements it handled.
 */
#nullable enable
namespace WallSplitting;

internal sealed class RunState
{
    public bool Completed;
    public int ProcessedCount;
}
