namespace RALRAREX.Logging.Threads
{
    public enum MThreadState
    {
        /// <summary>
        /// Numeric values follow declaration order, starting at zero for Ready.
        /// </summary>
        Ready,

        Running,

        /// <summary>
        /// Thread was flagged to stop
        /// </summary>
        Stopping,

        /// <summary>
        /// Thread has been stopped by StopThread(), but needs to be joined
        /// </summary>
        ReadyToJoin
    };
}
