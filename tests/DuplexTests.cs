/*
 * Exercises duplex hosting: a starter that builds a duplex and a non-duplex endpoint and starts
 * its executor, and an execution that gives each subscriber an id and a validation timeout and
 * pushes IsAlive and CloseService callbacks. QuoteService sessions always reach the shared
 * QuoteExecution.Current, while QuoteStarter owns its own Execution. Each test that starts an
 * execution also stops it. QuoteClient serves as both the client callback and the server-side
 * channel, and counts every call it gets so assertions can see how the execution reached it.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using Xunit;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Client.Utils;
using ZENMETRA.Platform.Services.Hosting.Execution;
using ZENMETRA.Platform.Services.Hosting.Hosts;

namespace ZENMETRA.Platform.Services.Hosting.Tests
{
    public class QuoteExecution : NDuplexServiceExecution<INServiceCallback>
    {
        /// <summary>
        /// One instance for the whole process, returned to every QuoteService session, so the
        /// net.tcp test starts it and stops it around its own calls.
        /// </summary>
        public static readonly QuoteExecution Current = new QuoteExecution();
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class QuoteService : NDuplexService<INServiceCallback, QuoteExecution>
    {
        protected override QuoteExecution GetExecutionInstance()
        {
            return QuoteExecution.Current;
        }
    }

    public class QuoteStarter : NWcfDuplexServiceStarter<QuoteStarter, QuoteService, INDuplexService, INServiceCallback, QuoteExecution>
    {
        /// <summary>
        /// Kept apart from QuoteExecution.Current; the first test subscribes against this one to
        /// read the timeout it hands out before and after Start.
        /// </summary>
        public readonly QuoteExecution Execution = new QuoteExecution();

        protected override QuoteExecution GetExecuterInstance()
        {
            return Execution;
        }

        protected override int GetClientValidationTimeout()
        {
            // The first test gets seven back from Subscribe only after Start, which shows that
            // Start passes this value to the executor.
            return 7;
        }

        protected override string GetEndpointAddress()
        {
            // Uses OrderStarter.Port rather than a free port of its own.
            return "//127.0.0.1:" + OrderStarter.Port + "/Quotes";
        }

        protected override ServiceHost CreateNewHost(Type serviceType, string serviceAddress)
        {
            return new DescriptionHost(serviceType, new Uri(serviceAddress));
        }
    }

    /// <summary>
    /// A client's callback; it can also stand for a server-side callback channel.
    /// </summary>
    public class QuoteClient : INServiceCallback, ICommunicationObject
    {
        /// <summary>
        /// The callback counters use Interlocked because callbacks can arrive on threads other than
        /// the test's; ChannelCloses counts how often the execution closed this channel.
        /// </summary>
        public int AliveCalls, CloseCalls, ChannelCloses;
        public bool Throws;

        public void IsAlive()
        {
            Interlocked.Increment(ref AliveCalls);
        }

        public void CloseService()
        {
            Interlocked.Increment(ref CloseCalls);
            // The call is counted before throwing, so a faulted callback still shows CloseCalls of
            // 1 after the execution gives up on it.
            if (Throws)
            {
                throw new CommunicationException("channel faulted");
            }
        }

        public void Close()
        {
            // Reached through ICommunicationObject; the third test expects the execution to close
            // a callback once after its CloseService threw.
            ChannelCloses++;
        }

        /// <summary>
        /// Always reports Opened, and the remaining members do nothing or throw, so Close() is the
        /// only channel call that gets recorded.
        /// </summary>
        public CommunicationState State { get { return CommunicationState.Opened; } }
        public event EventHandler Closed { add { } remove { } }
        public event EventHandler Closing { add { } remove { } }
        public event EventHandler Faulted { add { } remove { } }
        public event EventHandler Opened { add { } remove { } }
        public event EventHandler Opening { add { } remove { } }
        public void Abort() { }
        public void Close(TimeSpan timeout) { }
        public IAsyncResult BeginClose(AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public IAsyncResult BeginClose(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public void EndClose(IAsyncResult result) { }
        public void Open() { }
        public void Open(TimeSpan timeout) { }
        public IAsyncResult BeginOpen(AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public IAsyncResult BeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public void EndOpen(IAsyncResult result) { }
    }

    public class DuplexTests
    {
        [Fact]
        public void DuplexStarterBuildsBothEndpointsAndStartsTheExecutorBeforeOpen()
        {
            var starter = QuoteStarter.Instance();
            // Keeps only endpoints of the duplex contract and leaves out any others on the host.
            var endpoints = starter.Host.Description.Endpoints.Where(e => e.Contract.ContractType == typeof(INDuplexService)).ToList();

            // Index 0 is the duplex endpoint with an unlimited receive timeout; index 1 is the
            // NonDuplex one under the same base with a finite timeout.
            Assert.Equal(2, endpoints.Count);
            Assert.Equal(TimeSpan.MaxValue, ((NetTcpBinding)endpoints[0].Binding).ReceiveTimeout);
            Assert.EndsWith("/Quotes/NonDuplex", endpoints[1].Address.Uri.ToString());
            Assert.NotEqual(TimeSpan.MaxValue, ((NetTcpBinding)endpoints[1].Binding).ReceiveTimeout);

            int timeout;
            // Before Start the executor hands out 5, not the starter's 7.
            starter.Execution.Subscribe(new QuoteClient(), "before", out timeout);
            Assert.Equal(5, timeout);

            // Mono refuses the second tcp binding on the port, after the executor started.
            Assert.False(((INWcfServiceStarter)starter).Start());
            // Getting 7 here shows Start had already given the starter's timeout to the executor.
            starter.Execution.Subscribe(new QuoteClient(), "after", out timeout);
            Assert.Equal(7, timeout);
            ((INWcfServiceStarter)starter).Stop();
            starter.Execution.Stop();
        }

        [Fact]
        public void SubscribedClientGetsItsIdTimeoutIsAliveAndCloseService()
        {
            // A free loopback port, so this host cannot collide with the starter's port.
            var address = "net.tcp://127.0.0.1:" + Loopback.FreePort() + "/Quotes";
            var host = new ServiceHost(typeof(QuoteService), new Uri(address));
            host.AddServiceEndpoint(typeof(INDuplexService), NWcfUtils.InitNetTCPBinding(SecurityMode.None, true, true), "");
            host.Open();
            // A timeout of 1 is raised to the five-second floor, hence TimeoutSecs of 5 below.
            QuoteExecution.Current.Start(1);
            try
            {
                var client = new QuoteClient();
                var factory = new DuplexChannelFactory<INDuplexService>(new InstanceContext(client), NWcfUtils.InitNetTCPBinding(SecurityMode.None, true, true), address);
                var result = factory.CreateChannel().Subscribe("desk 1");

                Assert.Equal(NServiceCallStatus.SUCCESSED, result.CallStatus);
                // 32 lowercase hex digits, which is a Guid formatted without dashes.
                Assert.Matches("^[0-9a-f]{32}$", result.Id);
                Assert.Equal(5, result.TimeoutSecs);

                // Waits for the executor's IsAlive push before sending CloseService, so both
                // callbacks are shown to cross the real channel.
                Loopback.WaitFor(() => client.AliveCalls > 0);
                QuoteExecution.Current.CloseService();
                Loopback.WaitFor(() => client.CloseCalls > 0);
                factory.Abort();
            }
            finally
            {
                // Stops the shared execution even when an assertion fails, because every later
                // QuoteService session reaches that same instance.
                QuoteExecution.Current.Stop();
                host.Abort();
            }
        }

        [Fact]
        public void CallbackThatThrowsIsDroppedAndTheOthersStillCalled()
        {
            var execution = new QuoteExecution();
            var faulted = new QuoteClient { Throws = true };
            var healthy = new QuoteClient();
            int timeout;
            execution.Subscribe(faulted, "a", out timeout);
            execution.Subscribe(healthy, "b", out timeout);

            // Called twice: the first round drops the faulted callback, so the second round
            // reaches only the healthy one.
            execution.CloseService();
            execution.CloseService();

            Assert.Equal(1, faulted.CloseCalls);
            Assert.Equal(1, faulted.ChannelCloses);
            // Null because the execution already removed the faulted callback; the healthy one is
            // still registered.
            Assert.Null(execution.RemoveCallback(faulted));
            Assert.Equal(2, healthy.CloseCalls);
            Assert.NotNull(execution.RemoveCallback(healthy));
        }

        [Fact]
        public void ValidationTimeoutHasAFiveSecondFloorAndTheFirstStartWins()
        {
            var execution = new QuoteExecution();
            int timeout;
            // Start(3) gives 5, and Start(20) is ignored while the execution runs; after Stop,
            // Start(20) takes effect and gives 20.
            execution.Start(3);
            execution.Start(20);
            execution.Subscribe(new QuoteClient(), "a", out timeout);
            execution.Stop();
            Assert.Equal(5, timeout);

            execution.Start(20);
            execution.Subscribe(new QuoteClient(), "b", out timeout);
            execution.Stop();
            Assert.Equal(20, timeout);
        }
    }
}
