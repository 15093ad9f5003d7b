/*
 * Hosts a REST service that takes part in generic dependency subscriptions: while a host exists,
 * static handlers are attached to the helper's subscription events, and each handler forwards a
 * subscribe or unsubscribe to the remote resource over REST, sending this host's own address and
 * login headers. CreateServiceHost stores the base addresses from which the handlers later build
 * that self address, so it has to run before any subscription event fires. Callbacks seen on
 * subscription are remembered in a shared static list, and closing the host replays an unsubscribe
 * for each of them before the handlers are detached.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Helper;
using ZENMETRA.Platform.Services.Hosting.Hosts;

namespace ZENMETRA.Platform.Services.Hosting.Execution.WAS
{
    public abstract class NDependencyEnabledRestServiceHostFactory<TWcfService, TWcfInterface> : NRestServiceHostFactory<TWcfService, TWcfInterface>
        where TWcfService : NDependencyEnabledRestService
        where TWcfInterface : ZENMETRA.Platform.Services.Client.SharedTypes.INDependencyEnabledRestService
    {
        /// <summary>
        /// Static per closed generic type and overwritten by each CreateServiceHost call;
        /// GetSelfRestServiceAddr reads only its first element.
        /// </summary>
        private static Uri[] _baseAddresses;

        /// <summary>
        /// Subscribed callbacks without duplicates, filled by AfterSubscriptionHandler and walked
        /// by HostClosed to send the remote unsubscribe for each one.
        /// </summary>
        private static readonly List<IGenericDependencyCallBack> _genericDependencyCallbackList = new List<IGenericDependencyCallBack>();

        protected sealed override void BeforeCreateHost()
        {
            base.BeforeCreateHost();

            // Attached here and detached in HostClosed, so each host lifetime holds one
            // attachment; without the removal, a second host creation would attach the handlers
            // twice and every event would make two remote calls.
            GenericDependencyHelper.AfterSubscription += AfterSubscriptionHandler;
            GenericDependencyHelper.AfterUnsubscription += AfterUnSubscriptionHandler;

            // Derived factories hook in here because this override is sealed; by this point the
            // handlers are already attached.
            OnBeforeCreateHost();
        }


        public override System.ServiceModel.ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            _baseAddresses = baseAddresses;
            return base.CreateServiceHost(constructorString, baseAddresses);
        }

        protected sealed override void HostClosed()
        {
            base.HostClosed();

            // Runs before the handlers are detached, so every remembered callback still gets its
            // remote unsubscribe when the host closes.
            _genericDependencyCallbackList.ForEach(t => AfterUnSubscriptionHandler(t));

            // Removed here so that the next BeforeCreateHost adds them once again.
            GenericDependencyHelper.AfterSubscription -= AfterSubscriptionHandler;
            GenericDependencyHelper.AfterUnsubscription -= AfterUnSubscriptionHandler;

            OnHostClosed();
        }

        protected virtual void OnBeforeCreateHost()
        {
        }


        protected virtual void OnHostClosed()
        {
        }

        protected static void AfterSubscriptionHandler(IGenericDependencyCallBack callBack)
        {
            // Listed once, so that closing the host unsubscribes it.
            if (!_genericDependencyCallbackList.Contains(callBack))
            {
                _genericDependencyCallbackList.Add(callBack);
            }

            // Post selects POST, and any other method type selects PUT.
            var httpMethod=callBack.Settings.ResourceSubscribeMethodType == RestDependencyMethodType.Post ? HttpMethod.Post : HttpMethod.Put;

            // Base address and API path are joined by plain concatenation, so any separating slash
            // must come from the settings themselves.
            var subscribeUrl=callBack.Settings.ResourceBaseAddress + callBack.Settings.ResourceSubscribeApiAddr;

            if (subscribeUrl.NotAssigned())
            {
                NSingleton<NTrace>.Instance().Warn("GenericDependency remote rest subscription will be skipped due to missing remote endpoint", false);

                return;
            }

            
            // Registers this host's address at the remote subscribe endpoint and passes along the
            // headers from the optional login delegate.
            GenericDependencyRestUtils.DoRestOperation(callBack,httpMethod,GetSelfRestServiceAddr(),subscribeUrl, GetHeaderParameters(callBack),2);


        }
        protected static void AfterUnSubscriptionHandler(IGenericDependencyCallBack callBack)
        {
            // Mirrors the subscribe path but uses the unsubscribe method type and API address;
            // this handler also runs directly from HostClosed.
            var httpMethod = callBack.Settings.ResourceUnsubscribeMethodType == RestDependencyMethodType.Post ? HttpMethod.Post : HttpMethod.Put;

            var unSubscribeUrl = callBack.Settings.ResourceBaseAddress + callBack.Settings.ResourceUnsubscribeApiAddr;

            if (unSubscribeUrl.NotAssigned())
            {
                NSingleton<NTrace>.Instance().Warn("GenericDependency remote rest unsubscription will be skipped due to missing remote endpoint", false);

                return;
            }
            GenericDependencyRestUtils.DoRestOperation(callBack, httpMethod, GetSelfRestServiceAddr(), unSubscribeUrl, GetHeaderParameters(callBack), 2);

        }


        private static string GetSelfRestServiceAddr()
        {
            // Needs CreateServiceHost to have stored the addresses first; only the first base
            // address is used.
            var addr = _baseAddresses[0].AbsoluteUri;

            addr = addr.Replace("/restservice.svc", "/");

            if (addr.EndsWith("/api"))
            {
                addr = addr.Substring(0, addr.LastIndexOf("api"));
            }
            
            NSingleton<NTrace>.Instance().Warn(addr, false);
            
            return addr;
        }


        /// <summary>
        /// Starts empty and lets the optional Login delegate fill it by reference; when no delegate
        /// is set, requests go out without extra headers.
        /// </summary>
        private static Dictionary<string,List<string>> GetHeaderParameters(IGenericDependencyCallBack callBack)
        {
            var results=new Dictionary<string, List<string>>();

            if (GenericDependencyHelper.Login.Assigned())
            {
                GenericDependencyHelper.Login(callBack, ref results);
            }

            return results;
        }

    }
}
