/*
 * Is both the service behaviour and the error handler it installs. ApplyDispatchBehavior adds this
 * same object to each channel dispatcher's ErrorHandlers, so one instance, with its
 * IncludeExceptionDetails value, serves every endpoint of the host. On an error, WCF calls
 * HandleError to trace it and ProvideFault to build the reply. ProvideFault is virtual so that a
 * subclass can change the reply format.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;

namespace ZENMETRA.Platform.Services.Hosting.Inspectors
{
    /// <summary>
    /// Traces every unhandled service error and answers it with a SOAP fault carrying the base
    /// exception's message, and its details when IncludeExceptionDetails is set.
    /// </summary>
    public class NServiceErrorBehaviour : IServiceBehavior, IErrorHandler
    {
        /// <summary>
        /// Read each time a fault is built, so a change takes effect on later faults. When true,
        /// clients receive the full ExceptionDetail, including the stack trace and inner
        /// exceptions.
        /// </summary>
        public bool IncludeExceptionDetails { get; set; }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        { }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers)
            {
                dispatcher.ErrorHandlers.Add(this);
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        { }

        public bool HandleError(Exception error)
        {
            NSingleton<NTrace>.Instance().Error(error);
            // Returning true tells WCF the error is handled, so it does not abort the session and
            // instance context.
            return true;
        }

        public virtual void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            var reason = new FaultReason(NTraceUtils.GetBaseExceptionMessage(error));
            // Uses the same code and namespace as WCF's built-in InternalServiceFault, so clients
            // see the fault code they would get without this handler.
            var code = FaultCode.CreateReceiverFaultCode("InternalServiceFault", "http://schemas.microsoft.com/net/2005/12/windowscommunicationfoundation/dispatcher");
            var faultException = IncludeExceptionDetails
                ? new FaultException<ExceptionDetail>(new ExceptionDetail(error), reason, code)
                : new FaultException(reason, code);

            // Replaces whatever fault message WCF prepared.
            fault = Message.CreateMessage(version, faultException.CreateMessageFault(), faultException.Action);
        }
    }
}
