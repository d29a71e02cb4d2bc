/*
 * Holds the outcome of a root call as a read-only struct. Each static factory calls one private
 * constructor, and every constructor sets Code and all three properties.
 */
using System;

namespace SimplDeploy
{
    /// <summary>
    /// Through the factories, only UpdateAvailable carries a path and only RootCallFailed carries
    /// an exception. A default instance leaves both null and Code at its zero value.
    /// </summary>
    public struct RootCallResult
    {
        /// <summary>
        /// A struct constructor must assign every auto-property, so the unused path and exception
        /// are set to null here.
        /// </summary>
        private RootCallResult(RootCallResultCode code)
        {
            Code = code;
            UpdatedPackageFilePath = null;
            RootCallException = null;
        }

        /// <summary>
        /// Takes its code from the optional parameter, and CreateUpdateAvailable relies on the
        /// default UpdatedPackageAvailable.
        /// </summary>
        private RootCallResult(string updatedPackageFilePath, RootCallResultCode code = RootCallResultCode.UpdatedPackageAvailable)
        {
            Code = code;
            UpdatedPackageFilePath = updatedPackageFilePath;
            RootCallException = null;
        }

        private RootCallResult(Exception rootCallException, RootCallResultCode code = RootCallResultCode.RootCallFailed)
        {
            Code = code;
            UpdatedPackageFilePath = null;
            RootCallException = rootCallException;
        }

        public static RootCallResult CreateFailed(Exception exception)
        {
            return new RootCallResult(exception);
        }

        public static RootCallResult CreateCanceled()
        {
            return new RootCallResult(RootCallResultCode.RootCallCanceled);
        }

        /// <summary>
        /// A null or empty path is stored as given, and Code is still UpdatedPackageAvailable.
        /// </summary>
        public static RootCallResult CreateUpdateAvailable(string updatedPackageFilePath)
        {
            return new RootCallResult(updatedPackageFilePath);
        }

        public static RootCallResult CreateUpToDate()
        {
            return new RootCallResult(RootCallResultCode.UpToDate);
        }

        /// <summary>
        /// These get-only properties can be set only in the constructors, so a result never changes
        /// after its factory returns.
        /// </summary>
        public RootCallResultCode Code { get; }
        public string UpdatedPackageFilePath { get; }
        public Exception RootCallException { get; }
    }
}
