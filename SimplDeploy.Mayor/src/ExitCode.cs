namespace SimplDeploy.Mayor
{
    /// <summary>
    /// The exit codes of the Mayor.
    /// </summary>
    public enum ExitCode
    {
        Normal = 0,
        Error = 1,
        Canceled = 2
    }
}
