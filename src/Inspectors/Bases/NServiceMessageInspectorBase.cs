/*
 * Runs once per incoming request on every endpoint it is attached to. It switches the thread's UI
 * culture to the language named in a Lang header. Then, if a context delegate was given, it passes
 * that delegate a '%'-separated string with the authenticated user id and correlation id. As an
 * IServiceBehavior it installs itself as the message inspector, so one instance serves all
 * requests and holds only the delegate as state.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using ZENMETRA.Common.Localization.Extensions;
using ZENMETRA.Common.Localization;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Platform.Services.Hosting.Hosts;
using ZENMETRA.Security.OAuth;
using ZENMETRA.Security.OAuth.Results;

namespace ZENMETRA.Platform.Services.Hosting.Inspectors.Bases
{
    public abstract class NServiceMessageInspectorBase : IDispatchMessageInspector, IServiceBehavior
    {
        protected abstract string FromHeader(string key);

        protected abstract void AddToHeader(string key, string value);

        private SetContextInfoDelegate _contextInfoMethod;

        public NServiceMessageInspectorBase(SetContextInfoDelegate contextInfoMethod)
        {
            _contextInfoMethod = contextInfoMethod;
        }

        public virtual Object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            string langHeader = FromHeader("Lang");
            LanguageTypeEnum language;

            // A value that names no language keeps the current culture.
            if (langHeader.Assigned() && Enum.TryParse(langHeader, out language))
            {
                // Only CurrentUICulture is set; CurrentCulture stays as it was.
                Thread.CurrentThread.CurrentUICulture = LocalizationExtensions.ToCultureInfo(language);
            }

            if (_contextInfoMethod.Assigned())
                try
                {
                    // Failures here are caught and traced below, so a failing identity lookup does
                    // not stop the request.
                    OAuthIdentityResult tokenResult = NService.GetUserInfo();

                    string userName = String.Empty;

                    // Only a GENERIC_SUCCESS result supplies a user; otherwise userName stays
                    // empty and the delegate is not called.
                    if (tokenResult.Assigned() && tokenResult.ResultType == Security.OAuth.Enums.OAuthResultType.GENERIC_SUCCESS)
                    {
                        userName = tokenResult.UserId;
                    }

                    if (userName.Assigned())
                    {
                        Guid? correlationId = NService.GetCorrelationId();
                        // Fields are joined by '%' in a fixed order; e.g. user u1 without a
                        // correlation id gives "1%u1%0%".
                        _contextInfoMethod(String.Format("1%{0}%0%{1}", userName, correlationId.Assigned() ? correlationId.Value.ToString() : String.Empty));//contextInfo
                    }
                }
                catch (Exception err)
                {
                    NTrace.Instance().Error(err);
                }

            // No correlation state is needed, since BeforeSendReply does nothing.
            return null;
        }

        public virtual void BeforeSendReply(ref Message reply, object correlationState)
        { }

        #region IServiceBehavior Members

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        { }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpoint in dispatcher.Endpoints)
                {
                    // The same instance is added to every endpoint's runtime.
                    endpoint.DispatchRuntime.MessageInspectors.Add(this);
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        { }

        #endregion IServiceBehavior Members
    }
}
