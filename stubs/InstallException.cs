// Stand-in for .NET Framework's System.Configuration.Install.InstallException, which no served package holds for .NET.
using System;

namespace System.Configuration.Install
{
    /// <summary>
    /// Thrown when a driver install fails or an extension INF lies in a folder of no known APO
    /// generation.
    /// </summary>
    public class InstallException : SystemException
    {
        public InstallException()
        {
        }

        public InstallException(string message) : base(message)
        {
        }
    }
}
