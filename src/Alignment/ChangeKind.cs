namespace Alignment
{
    /// <summary>The licence server's verdict on this device, as DeviceIdentity reports it.</summary>
    public enum ChangeKind
    {
        Succeeded,
        Failed,
        Revoked
    }
}
