using System;

namespace SimplDeploy.Exceptions
{
    /// <summary>
    /// Base of the exceptions simplDeploy throws on purpose.
    /// </summary>
    public class SimplDeployException : Exception
    {
        public SimplDeployException(string message) : base(message)
        {
        }

        public SimplDeployException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Thrown by the Mayor while it settles, checks or removes a package.
    /// </summary>
    public class SimpleDeployMayorException : SimplDeployException
    {
        public SimpleDeployMayorException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown when a required argument, or a field derived from it, is null or empty.
    /// </summary>
    public class ArgumentSuccessorOrFieldIsNullOrEmptyException : SimplDeployException
    {
        public ArgumentSuccessorOrFieldIsNullOrEmptyException(string name) : base($"'{name}' must not be null or empty.")
        {
        }
    }

    /// <summary>
    /// Thrown when the package template is missing or building a package from it fails.
    /// </summary>
    public class SimplDeployPackageTemplateMayCorruptedException : SimplDeployException
    {
        public SimplDeployPackageTemplateMayCorruptedException(string message) : base(message)
        {
        }

        public SimplDeployPackageTemplateMayCorruptedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Thrown when the product cannot be built.
    /// </summary>
    public class ProductBuildAbortedException : SimplDeployException
    {
        public ProductBuildAbortedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown when a packager config file cannot be read.
    /// </summary>
    public class SimplDeployPackagerConfigIsInvalidException : SimplDeployException
    {
        public SimplDeployPackagerConfigIsInvalidException(string path, Exception innerException) : base($"The packager config '{path}' is invalid.", innerException)
        {
        }
    }
}
