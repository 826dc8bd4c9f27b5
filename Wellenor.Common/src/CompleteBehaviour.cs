namespace Wellenor.Common
{
    /// <summary>
    /// What FileConverter.RunGraph does with a graph that has played to its end.
    /// </summary>
    public enum CompleteBehaviour
    {
        /// <summary>Stops the graph.</summary>
        Stop,

        /// <summary>
        /// Leaves the graph as it is, as when the application exits: releasing its objects tears it
        /// down. For graphs whose filters finish their files only then.
        /// </summary>
        ExitApplication
    }
}
