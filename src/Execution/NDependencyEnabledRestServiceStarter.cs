/*
 * Hosts a REST service that announces itself to remote resources through the generic dependency
 * mechanism. Opening the host attaches three static handlers to GenericDependencyHelper events. A
 * subscription or alive notice records the callback and sends this service's own base address to
 * the callback's subscribe endpoint. Closing the host sends an unsubscribe to every recorded
 * callback and then detaches the handlers. Both REST calls are built the same way: the HTTP method
 * comes from the callback settings, the target is base address plus API path, headers come from
 * the optional Login delegate, and the self address is derived from the singleton starter's
 * endpoint.
 */
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Helper;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Client.Utils;
using ZENMETRA.Platform.Services.Hosting.Execution;
using ZENMETRA.Platform.Services.Hosting.Hosts;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using System.Net.Http;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Extensions;

namespace ZENMETRA.Platform.Services.Hosting.Execution
{
    public abstract class NDependencyEnabledRestServiceStarter<TInstance, TWcfService, TWcfInterface> : NRestWcfServiceStarter<TInstance, TWcfService, TWcfInterface>
        where TInstance : new()
        where TWcfService : NDependencyEnabledRestService, new()
        where TWcfInterface : INDependencyEnabledRestService
    {
        /// <summary>
        /// Callbacks seen since subscription. The field is static, so one list is shared by every
        /// instance of the same closed generic type, and it is the list AfterHostClose walks to
        /// unsubscribe.
        /// </summary>
        private static readonly List<IGenericDependencyCallBack> _genericDependencyCallbackList = new List<IGenericDependencyCallBack>();

        /// <summary>
        /// Sealed so the order is fixed: base setup first, then the event handlers, then the
        /// OnBeforeHostOpen hook, which derived classes override instead of this method.
        /// </summary>
        protected sealed override void BeforeHostOpen(ServiceHost host)
        {
            base.BeforeHostOpen(host);

            GenericDependencyHelper.AfterSubscription += AfterSubscriptionHandler;
            GenericDependencyHelper.AfterUnsubscription += AfterUnSubscriptionHandler;
            GenericDependencyHelper.IsAlive += IsAliveHandler;

            OnBeforeHostOpen(host);
        }

        protected sealed override void AfterHostClose(ServiceHost host)
        {
            base.AfterHostClose(host);

            // Unsubscribes each callback recorded by AfterSubscriptionHandler while the handlers
            // are still attached.
            _genericDependencyCallbackList.ForEach(t => AfterUnSubscriptionHandler(t));

            // Removed here so that the next BeforeHostOpen adds them once again.
            GenericDependencyHelper.AfterSubscription -= AfterSubscriptionHandler;
            GenericDependencyHelper.AfterUnsubscription -= AfterUnSubscriptionHandler;
            GenericDependencyHelper.IsAlive -= IsAliveHandler;

            OnAfterHostClose(host);
        }

        protected virtual void OnBeforeHostOpen(ServiceHost host)
        {
        }

        protected virtual void OnAfterHostClose(ServiceHost host)
        {
        }

        /// <summary>
        /// An alive notice is treated as a fresh subscription, so the remote side is sent this
        /// service's address again, while the Contains check keeps the callback listed only once.
        /// </summary>
        protected static void IsAliveHandler(IGenericDependencyCallBack callBack)
        {
            AfterSubscriptionHandler(callBack);
        }

        protected static void AfterSubscriptionHandler(IGenericDependencyCallBack callBack)
        {
            // Listed once, so that closing the host unsubscribes it.
            if (!_genericDependencyCallbackList.Contains(callBack))
            {
                _genericDependencyCallbackList.Add(callBack);
            }

            // Only the Post setting maps to POST, and any other value falls back to PUT.
            var method = callBack.Settings.ResourceSubscribeMethodType ==
                            RestDependencyMethodType.Post ?
                            System.Net.Http.HttpMethod.Post : System.Net.Http.HttpMethod.Put;

            // String concatenation treats a null part as empty, so one missing part does not
            // throw, and the combined string is the remote target.
            var addr = callBack.Settings.ResourceBaseAddress + callBack.Settings.ResourceSubscribeApiAddr;

            if (addr.NotAssigned())
            {
                NTrace.Instance().Warn("GenericDependency remote rest subscription will be skipped due to missing remote endpoint", false);
                return;
            }

            GenericDependencyRestUtils.DoRestOperation(callBack
                , method
                , GetSelfRestServiceAddr()
                , addr
                , GetHeaderParameters(callBack)
                , 2
          );
        }

        /// <summary>
        /// Mirrors AfterSubscriptionHandler using the unsubscribe settings, and it leaves the
        /// callback in the list.
        /// </summary>
        protected static void AfterUnSubscriptionHandler(IGenericDependencyCallBack callBack)
        {
            var method = callBack.Settings.ResourceUnsubscribeMethodType ==
                                    RestDependencyMethodType.Post ?
                                    System.Net.Http.HttpMethod.Post : System.Net.Http.HttpMethod.Put;

            var addr = callBack.Settings.ResourceBaseAddress + callBack.Settings.ResourceUnsubscribeApiAddr;

            if (addr.NotAssigned())
            {
                NTrace.Instance().Warn("GenericDependency remote rest unsubscription will be skipped due to missing remote endpoint", false);
                return;
            }

            GenericDependencyRestUtils.DoRestOperation(callBack
                , method
                , GetSelfRestServiceAddr()
                , addr
                , GetHeaderParameters(callBack)
                , 2);
        }

        private static string GetSelfRestServiceAddr()
        {
            var starter = NSingleton<TInstance>.Instance() as NDependencyEnabledRestServiceStarter<TInstance, TWcfService, TWcfInterface>;

            var address = starter.GetEndpointAddress();

            address = address.Replace("/restservice.svc", "");

            if (address.EndsWith("/api"))
            {
                address = address.Substring(0, address.LastIndexOf("api"));
            }

            var protocol = starter.GetProtocol();
            if (!address.StartsWith(protocol.Replace(":", "")))
            {
                address = protocol + address;
            }

            return address;
        }

        /// <summary>
        /// Starts from an empty dictionary and lets the optional Login delegate fill it by
        /// reference, so with no Login delegate the REST call gets no extra headers.
        /// </summary>
        private static Dictionary<string, List<string>> GetHeaderParameters(IGenericDependencyCallBack callBack)
        {
            var headerLoginParameters = new Dictionary<string, List<string>>();
            if (GenericDependencyHelper.Login.Assigned())
            {
                GenericDependencyHelper.Login.Invoke(callBack, ref headerLoginParameters);
            }

            return headerLoginParameters;
        }
    }
}
