/*
 * Exception that carries only the caller's message, which is passed straight to the Exception base
 * constructor.
 */
using System;
using ZENMETRA.Common.Localization.ResourcePool;

namespace ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Exceptions
{
    public class ServiceRegistryOperationException : Exception
    {
        public ServiceRegistryOperationException(string message) : base(message) { }
    }
}
