namespace CalbeRel.Locators
{
    /// <summary>
    /// Busy is distinct from Failure: the command was never sent, so retrying it later is valid.
    /// </summary>
    public enum LocatorResult
    {
    /// <summary>
    /// Command executed successfully
    /// </summary>
        Success,

        /// <summary>
        /// Command failed
        /// </summary>
        Failure,

        /// <summary>
        /// Command could not be executed, as there was an existing command being processed (i.e. waiting for response). Caller can retry as soon as a command gives success or failure result...
        /// </summary>
        Busy
    }
}
