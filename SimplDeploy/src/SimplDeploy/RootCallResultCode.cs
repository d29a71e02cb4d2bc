namespace SimplDeploy
{
    /// <summary>
    /// What reaching for a package's roots found.
    /// </summary>
    public enum RootCallResultCode
    {
        UpToDate,
        UpdatedPackageAvailable,
        RootCallFailed,
        RootCallCanceled
    }
}
