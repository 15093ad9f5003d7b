/*
 * Sets the HTTP status of each operation call: BeforeCall marks it as an internal error and
 * AfterCall switches it to OK. An operation that throws does not reach AfterCall, so it keeps the
 * error status.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using ZENMETRA.Common.Utils.Extensions;

namespace ZENMETRA.Platform.Services.Hosting.Inspectors.Bases
{
    public abstract class NServiceParameterInspectorBase : IParameterInspector, IOperationBehavior
    {
        protected abstract void SetResponseStatusCodeToOK(object returnValue);

        protected abstract void SetResponseStatusCodeToInternalError();

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        { }

        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
        { }

        public void Validate(OperationDescription operationDescription)
        { }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            // Registered per operation as this same instance, so it must hold no per-call state.
            dispatchOperation.ParameterInspectors.Add(this);
        }

        public void AfterCall(string operationName, object[] outputs, object returnValue, object correlationState)
        {
            // The return value is passed through to the subclass.
            this.SetResponseStatusCodeToOK(returnValue);
        }

        public object BeforeCall(string operationName, object[] inputs)
        {
            this.SetResponseStatusCodeToInternalError();
            return null;
        }
    }
}
