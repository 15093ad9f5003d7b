// Stand-in for ZENMETRA.DAL.Dependency (the platform's data-change subscriptions, not available here).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Enums;

namespace ZENMETRA.DAL.Dependency.Enums
{
    public enum DependencyNotificationInfo
    {
        INSERT,
        UPDATE,
        DELETE,
        EMPTY
    }
}

namespace ZENMETRA.DAL.Dependency.DTO
{
    public enum RestDependencyMethodType
    {
        Post,
        GET
    }

    /// <summary>
    /// Where and how the remote resource is asked to subscribe and unsubscribe.
    /// </summary>
    public class GenericDependencySettings
    {
        public string ResourceBaseAddress { get; set; }
        public string ResourceSubscribeApiAddr { get; set; }
        public string ResourceUnsubscribeApiAddr { get; set; }
        public RestDependencyMethodType ResourceSubscribeMethodType { get; set; }
        public RestDependencyMethodType ResourceUnsubscribeMethodType { get; set; }
    }
}

namespace ZENMETRA.DAL.Dependency.Base
{
    /// <summary>
    /// A subscription to the changes of one table.
    /// </summary>
    public interface IGenericDependencyCallBack
    {
        Guid SubscriberId { get; }
        string Table { get; }
        GenericDependencySettings Settings { get; }

        void OnChangeOccured(DependencyNotificationInfo info, DataTable changedItems, string source);
    }
}

namespace ZENMETRA.DAL.Dependency.Helper
{
    public delegate void GenericDependencyLoginHandler(IGenericDependencyCallBack callBack, ref Dictionary<string, List<string>> headers);

    /// <summary>
    /// Holds the subscriptions: an application subscribes, keeps alive and unsubscribes them here,
    /// and a reported change reaches the matching ones.
    /// </summary>
    public static class GenericDependencyHelper
    {
        private static readonly List<IGenericDependencyCallBack> subscriptions = new List<IGenericDependencyCallBack>();

        public static event Action<IGenericDependencyCallBack> AfterSubscription;
        public static event Action<IGenericDependencyCallBack> AfterUnsubscription;
        public static event Action<IGenericDependencyCallBack> IsAlive;

        /// <summary>
        /// Adds the login headers of a subscription's remote calls.
        /// </summary>
        public static GenericDependencyLoginHandler Login;

        public static void Subscribe(IGenericDependencyCallBack callBack)
        {
            lock (subscriptions)
            {
                subscriptions.Add(callBack);
            }

            AfterSubscription?.Invoke(callBack);
        }

        public static void Unsubscribe(IGenericDependencyCallBack callBack)
        {
            lock (subscriptions)
            {
                subscriptions.Remove(callBack);
            }

            AfterUnsubscription?.Invoke(callBack);
        }

        public static void KeepAlive(IGenericDependencyCallBack callBack)
        {
            IsAlive?.Invoke(callBack);
        }

        public static void ChangeOccured(Guid subscriberId, DependencyNotificationInfo info, DataTable changedItems, string source)
        {
            Notify(s => s.SubscriberId == subscriberId, info, changedItems, source);
        }

        public static void ChangeOccured(string table, DependencyNotificationInfo info, DataTable changedItems, string source)
        {
            Notify(s => string.Equals(s.Table, table, StringComparison.OrdinalIgnoreCase), info, changedItems, source);
        }

        private static void Notify(Func<IGenericDependencyCallBack, bool> match, DependencyNotificationInfo info, DataTable changedItems, string source)
        {
            IGenericDependencyCallBack[] matching;
            lock (subscriptions)
            {
                matching = subscriptions.Where(match).ToArray();
            }

            foreach (var callBack in matching)
            {
                callBack.OnChangeOccured(info, changedItems, source);
            }
        }
    }
}
