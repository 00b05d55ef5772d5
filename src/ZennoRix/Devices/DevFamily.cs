namespace ZennoRix.Devices
{
    /// <summary>
    /// Device families that discovery can search for
    /// </summary>
    public enum DevFamily
    {
        THC
    }
}
