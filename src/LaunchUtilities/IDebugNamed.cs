namespace LaunchUtilities
{
    /// <summary>
    /// An object that names itself in debug and status reports.
    /// </summary>
    public interface IDebugNamed
    {
        /// <summary>The name shown for this object in debug output.</summary>
        string DebugName { get; }
    }

    /// <summary>Hands a status message on, e.g. to the launcher's status line.</summary>
    public delegate void StatusMessageDelegate(string message);

    /// <summary>A call without parameters, dispatched to the view's thread.</summary>
    public delegate void EmptyDelegate();
}
