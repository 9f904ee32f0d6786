namespace SafeGuardWebApp
{
    /// <summary>
    /// Injected by Refreshing, which uses none of its members.
    /// </summary>
    public class ConnectionManager
    {
    }
}
