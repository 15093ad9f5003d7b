/*
 * Carries only its type, because its single constructor passes no message or inner exception to
 * Exception.
 */
using System;
using ZENMETRA.Common.Localization.ResourcePool;

namespace ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Exceptions
{
    public class RegistrationNotFoundException : Exception
    {
        public RegistrationNotFoundException()
        {
        }
    }
}
