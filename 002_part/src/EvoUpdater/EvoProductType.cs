namespace EvoUpdater
{
    /// <summary>
    /// The products the updater can force an update of.
    /// </summary>
    public enum EvoProductType
    {
        EvoAgent,
        EvoLdap
    }
}
