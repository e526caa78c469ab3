namespace ZenneRia
{
    /// <summary>
    /// The network role of this installation. Settings store it by name ("Mode=Server"); only
    /// Local, Server and Client are read back.
    /// </summary>
    internal enum W6100NetworkRole
    {
        Local,
        Server,
        Client,
        Unavailable,
        Single
    }
}
