/*
 * Tests a dependency-enabled REST host and its ShopService against GenericDependencyHelper.
 * Subscribing calls a recording remote, a keep-alive subscribes again, stopping the host
 * unsubscribes, a failing remote is retried, and a reported change reaches the matching
 * subscriptions. StockCallBack records every change it receives, and the two starters give the
 * host an address on the loopback. The helper's subscription list, its events and Login are static
 * and shared across tests. Each test that adds to them therefore removes its callbacks, handlers
 * or login in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Enums;
using ZENMETRA.DAL.Dependency.Helper;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Hosting.Execution;

namespace ZENMETRA.Platform.Services.Hosting.Tests
{
    public class StockCallBack : IGenericDependencyCallBack
    {
        /// <summary>
        /// Kept in arrival order, which the operation-type test relies on when it compares the
        /// sequence of notification kinds.
        /// </summary>
        private readonly List<Tuple<DependencyNotificationInfo, DataTable, string>> _changes = new List<Tuple<DependencyNotificationInfo, DataTable, string>>();

        /// <summary>
        /// A null remote leaves both API addresses null too, which the starter treats as a missing
        /// endpoint and skips, as the failing-remote test checks.
        /// </summary>
        public StockCallBack(string remote)
        {
            Settings = new GenericDependencySettings
            {
                ResourceBaseAddress = remote,
                ResourceSubscribeApiAddr = remote == null ? null : "subscribe",
                ResourceUnsubscribeApiAddr = remote == null ? null : "unsubscribe",
                ResourceSubscribeMethodType = RestDependencyMethodType.Post,
                ResourceUnsubscribeMethodType = RestDependencyMethodType.GET
            };
        }

        /// <summary>
        /// A new Guid per instance, so a notification by subscriber id reaches only this callback.
        /// </summary>
        public Guid SubscriberId { get; } = Guid.NewGuid();
        /// <summary>
        /// Settable so that one test can subscribe a second callback under another table and check
        /// that Stock notifications pass it by.
        /// </summary>
        public string Table { get; set; } = "Stock";
        public GenericDependencySettings Settings { get; }

        public List<Tuple<DependencyNotificationInfo, DataTable, string>> Changes()
        {
            return _changes;
        }

        public void OnChangeOccured(DependencyNotificationInfo info, DataTable changedItems, string source)
        {
            _changes.Add(Tuple.Create(info, changedItems, source));
        }
    }

    public class StockStarter : NDependencyEnabledRestServiceStarter<StockStarter, ShopService, IShopService>
    {
        /// <summary>
        /// Picked once, when the class's statics are first initialized, so the address the host
        /// opens and the callbackBaseAddr the test expects use the same port.
        /// </summary>
        public static readonly int Port = Loopback.FreePort();

        protected override string GetEndpointAddress()
        {
            return "//127.0.0.1:" + Port + "/Stock";
        }

        /// <summary>
        /// The handlers stay on the static helper events after the host stops, so without this
        /// every later Subscribe, KeepAlive or Unsubscribe in the run would still reach this
        /// starter. Removing a handler that is not attached does nothing.
        /// </summary>
        public static void Detach()
        {
            GenericDependencyHelper.AfterSubscription -= AfterSubscriptionHandler;
            GenericDependencyHelper.AfterUnsubscription -= AfterUnSubscriptionHandler;
            GenericDependencyHelper.IsAlive -= IsAliveHandler;
        }
    }

    public class UnstartedStockStarter : NDependencyEnabledRestServiceStarter<UnstartedStockStarter, ShopService, IShopService>
    {
        protected override string GetEndpointAddress()
        {
            // Port 1 is never opened, because this starter is never started.
            return "//127.0.0.1:1/Unstarted";
        }

        /// <summary>
        /// Runs the starter's subscription handler directly, so the remote call is made without
        /// Start and without adding the callback to the helper's list or events.
        /// </summary>
        public static void Subscribed(IGenericDependencyCallBack callBack)
        {
            AfterSubscriptionHandler(callBack);
        }
    }

    public class DependencyTests
    {
        [Fact]
        public void SubscriptionCallsTheRemoteAndHostCloseUnsubscribes()
        {
            var remote = new RecordingServer();
            var callBack = new StockCallBack(remote.Url);
            // The delegate takes headers by ref, so the lambda has to spell out its parameter
            // types. The header it adds is checked on the subscribe request below.
            GenericDependencyHelper.Login = (IGenericDependencyCallBack c, ref Dictionary<string, List<string>> headers) => headers["Authorization"] = new List<string> { "Bearer dependency" };
            try
            {
                ((INWcfServiceStarter)StockStarter.Instance()).Start();
                GenericDependencyHelper.Subscribe(callBack);

                // Single also proves that Start by itself sent nothing to the remote.
                var subscribe = remote.Received.Single();
                Assert.Equal("POST", subscribe.Method);
                Assert.Equal("/subscribe", subscribe.PathAndQuery);
                Assert.Equal("Bearer dependency", subscribe.Headers["Authorization"]);
                var body = JObject.Parse(subscribe.Body);
                Assert.Equal("http://127.0.0.1:" + StockStarter.Port + "/Stock", (string)body["callbackBaseAddr"]);
                // This is the route that the REST test calls, with insert in place of
                // {operationtype} and stock in place of {table}.
                Assert.Equal("/api/dependency/changeoccured/{operationtype}/table/{table}", (string)body["callbackEndpoints"][0]["callbackApiAddr"]);
                Assert.Equal("PUT", (string)body["callbackEndpoints"][0]["httpMethodType"]);
                Assert.Equal(callBack.SubscriberId, (Guid)body["parameters"]["SubscriberId"]);

                GenericDependencyHelper.KeepAlive(callBack);
                // A keep-alive is sent as another subscribe request to the same address.
                Assert.Equal("/subscribe", remote.Received.Last().PathAndQuery);

                ((INWcfServiceStarter)StockStarter.Instance()).Stop();
                Assert.Equal("PUT", remote.Received.Last().Method);
                Assert.Equal("/unsubscribe", remote.Received.Last().PathAndQuery);
                // The three requests are the subscribe, the keep-alive's subscribe and the
                // unsubscribe sent on Stop.
                Assert.Equal(3, remote.Received.Length);
            }
            finally
            {
                // Detach comes before Unsubscribe, so removing the callback from the helper's list
                // no longer triggers the starter's unsubscribe handler.
                StockStarter.Detach();
                GenericDependencyHelper.Login = null;
                GenericDependencyHelper.Unsubscribe(callBack);
                remote.Dispose();
            }
        }

        [Fact]
        public void FailingRemoteIsTriedThreeTimesAndAMissingAddressIsSkipped()
        {
            using (var remote = new RecordingServer { Status = 500 })
            using (var trace = new TraceCapture())
            {
                UnstartedStockStarter.Subscribed(new StockCallBack(remote.Url));
                // A single subscription against a remote that always answers 500 gives three
                // requests in all.
                Assert.Equal(3, remote.Received.Length);
                Assert.Contains("operation will be retried", trace.Text);

                UnstartedStockStarter.Subscribed(new StockCallBack(null));
                Assert.Contains("subscription will be skipped due to missing remote endpoint", trace.Text);
                // The count stays at 3, because nothing was sent for the callback without an
                // address.
                Assert.Equal(3, remote.Received.Length);
            }
        }

        [Fact]
        public void ChangeReportedOverRestReachesTheTableSubscription()
        {
            // The address ends in /api, so the dependency route below is resolved under it.
            var address = "http://127.0.0.1:" + Loopback.FreePort() + "/Stock/api";
            var host = RestStarterTests.OpenWebHost<ShopService, IShopService>(address);
            var callBack = new StockCallBack(null);
            GenericDependencyHelper.Subscribe(callBack);
            try
            {
                // The table is written in lower case and still reaches the callback whose Table is
                // Stock, because the helper compares table names ignoring case. The changeditems
                // value is a JSON string that holds the row array, not the array itself.
                var request = new HttpRequestMessage(HttpMethod.Put, address + "/dependency/changeoccured/insert/table/stock")
                {
                    Content = new StringContent("{\"changeditems\":\"[{\\\"x\\\":25,\\\"y\\\":\\\"qwe\\\"}]\"}", System.Text.Encoding.UTF8, "application/json")
                };
                var answer = JObject.Parse(new HttpClient().SendAsync(request).Result.Content.ReadAsStringAsync().Result);

                // Compared as int because the answer is read back as a JObject, not as a typed
                // result.
                Assert.Equal((int)NServiceCallStatus.SUCCESSED, (int)answer["CallStatus"]);
                var change = callBack.Changes().Single();
                Assert.Equal(DependencyNotificationInfo.INSERT, change.Item1);
                Assert.Equal("qwe", change.Item2.Rows[0]["y"]);
                Assert.Equal("NDependencyEnabledRestService", change.Item3);
            }
            finally
            {
                GenericDependencyHelper.Unsubscribe(callBack);
                host.Close();
            }
        }

        [Fact]
        public void EachOperationTypeReachesTheMatchingSubscriptionAndBadInputGivesError()
        {
            var service = new ShopService();
            var stock = new StockCallBack(null);
            var other = new StockCallBack(null) { Table = "Orders" };
            GenericDependencyHelper.Subscribe(stock);
            GenericDependencyHelper.Subscribe(other);
            try
            {
                // UPDATE in upper case checks that the operation type is matched without regard to
                // case. The expected list below shows that truncate arrives as EMPTY.
                var types = new[] { "insert", "UPDATE", "delete", "truncate" };
                foreach (var type in types)
                {
                    Assert.Equal(NServiceCallStatus.SUCCESSED, service.ChangeOccuredWithTableName(type, "Stock", "[{\"x\":1}]").CallStatus);
                    Assert.Equal(NServiceCallStatus.SUCCESSED, service.ChangeOccuredWithSubscriberId(type, stock.SubscriberId.ToString(), "[{\"x\":2}]").CallStatus);
                }

                var expected = new[] { DependencyNotificationInfo.INSERT, DependencyNotificationInfo.UPDATE, DependencyNotificationInfo.DELETE, DependencyNotificationInfo.EMPTY };
                // Each type is reported twice, once by table name and once by subscriber id. This
                // gives INSERT, INSERT, UPDATE, UPDATE, DELETE, DELETE, EMPTY, EMPTY.
                Assert.Equal(expected.SelectMany(e => new[] { e, e }), stock.Changes().Select(c => c.Item1));
                // Neither call names the Orders table or its subscriber id, so the second callback
                // must receive nothing.
                Assert.Empty(other.Changes());

                var badJson = service.ChangeOccuredWithTableName("insert", "Stock", "not json");
                Assert.Equal(NServiceCallStatus.ERROR, badJson.CallStatus);
                Assert.StartsWith("ChangedItems not json must be a valid key-value pair list json format", badJson.CallStatusText);
                Assert.Contains("must be a valid GUID format", service.ChangeOccuredWithSubscriberId("insert", "42", "[]").CallStatusText);
                Assert.StartsWith("Unknown operation type: merge", service.ChangeOccuredWithSubscriberId("merge", stock.SubscriberId.ToString(), "[]").CallStatusText);
                Assert.Equal(NServiceCallStatus.ERROR, service.ChangeOccuredWithTableName("merge", "Stock", "[]").CallStatus);
                // Still 8 after the four failing calls, so no call that returned an error reached
                // the subscription.
                Assert.Equal(8, stock.Changes().Count);
            }
            finally
            {
                GenericDependencyHelper.Unsubscribe(stock);
                GenericDependencyHelper.Unsubscribe(other);
            }
        }
    }
}
