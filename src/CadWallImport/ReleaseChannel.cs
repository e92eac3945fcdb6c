namespace CadWallImport
{
    /// <summary>
    /// The kind of a LevelOffsetSpec issue from FilletPlanner: Release is a corner left open,
    /// Prerelease an end left unconnected.
    /// </summary>
    public enum ReleaseChannel
    {
        Prerelease,
        Release
    }
}
