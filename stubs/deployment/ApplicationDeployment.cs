// Stand-in for the ClickOnce part of System.Deployment, which Mono does not ship. The add-in is
// never deployed by ClickOnce here, so CurrentDeployment answers as the framework does for such
// an application: it throws InvalidDeploymentException.
using System;

namespace System.Deployment.Application
{
    public class InvalidDeploymentException : SystemException
    {
        public InvalidDeploymentException(string message) : base(message)
        {
        }
    }

    public sealed class ApplicationDeployment
    {
        ApplicationDeployment()
        {
        }

        public static ApplicationDeployment CurrentDeployment
        {
            get { throw new InvalidDeploymentException("Application identity is not set."); }
        }

        public Version CurrentVersion
        {
            get { return null; }
        }
    }
}
