namespace ZenneRia
{
    /// <summary>
    /// Phase of the first protected network initialization, stored with the installation identity.
    /// The order matters: the phase only moves forward (None &lt; Prepared &lt; Completed), and
    /// W6320ProLicense compares the values with &gt; when it merges the two identity copies.
    /// </summary>
    internal enum W6320NetworkInitializationPhase
    {
        None = 0,
        Prepared = 1,
        Completed = 2
    }
}
