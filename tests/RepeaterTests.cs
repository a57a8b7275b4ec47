/*
 * Runs a Server in a second AppDomain and passes each repeater to it by reference, so the Repeater
 * calls come back from the other domain. The tests check that handlers run in the test's own
 * domain and receive their arguments as copies, that removed handlers stop running, that adding
 * and removing handlers from many threads loses none, and that a marshaled repeater has no lease.
 * Counter builds handlers through reflection, so one test body covers all four repeater types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting;
using System.Threading;
using Xunit;

namespace GardenData.Tests
{
    /// <summary>
    /// Plays the server's part in a second AppDomain: it is handed a repeater by reference and
    /// calls Repeater on the proxy.
    /// </summary>
    public class Server : MarshalByRefObject
    {
        /// <summary>
        /// r arrives as a proxy; each branch matches one repeater type and sends the fixed values
        /// the tests assert on, such as IDs 3,1,4 and client 7 "tablet".
        /// </summary>
        public void Send(MarshalByRefObject r)
        {
            if (r is AlterEventRepeater a) a.Repeater(Operation.New, new Item());
            if (r is AlterEventRepeaterID b) b.Repeater(Operation.Change, new ArrayList { 3, 1, 4 });
            if (r is AlterEventRepeaterClient c) c.Repeater(Operation.Delete, new AppClient(7, "tablet"));
            if (r is AlterEventRepeaterTable d) d.Repeater(Operation.Change, 5);
        }
    }

    /// <summary>
    /// A handler for any repeater's event: each one is a distinct delegate, and it counts its runs
    /// into the array it is given.
    /// </summary>
    public class Counter
    {
        /// <summary>
        /// A one-element array shared by reference, so several Counter instances and the test all
        /// read the same count; Interlocked keeps increments from racing.
        /// </summary>
        readonly int[] runs;
        public Counter(int[] runs) { this.runs = runs; }
        public void Handle<T>(Operation op, T arg) { Interlocked.Increment(ref runs[0]); }

        public static Delegate For(EventInfo e, int[] runs)
        {
            // Reads the event's second parameter type from its delegate's Invoke signature. For
            // example, the type is Item for alterEvent, and Handle is closed over that type.
            Type arg = e.EventHandlerType.GetMethod("Invoke").GetParameters()[1].ParameterType;
            // Each call binds to a new Counter, so any two delegates from For are unequal, and
            // removing one leaves the others subscribed.
            return Delegate.CreateDelegate(e.EventHandlerType, new Counter(runs),
                typeof(Counter).GetMethod("Handle").MakeGenericMethod(arg));
        }
    }

    public class RepeaterTests
    {
        /// <summary>
        /// One server domain serves all tests; the current SetupInformation lets it load this
        /// assembly to create Server.
        /// </summary>
        static readonly Server Server = (Server)AppDomain.CreateDomain("server", null,
            AppDomain.CurrentDomain.SetupInformation).CreateInstanceAndUnwrap(
            typeof(Server).Assembly.FullName, typeof(Server).FullName);
        static readonly Type[] Repeaters = { typeof(AlterEventRepeater), typeof(AlterEventRepeaterID),
            typeof(AlterEventRepeaterClient), typeof(AlterEventRepeaterTable) };
        /// <summary>
        /// xUnit creates a new RepeaterTests instance for each test, so every test starts with an
        /// empty list.
        /// </summary>
        readonly List<string> got = new List<string>();
        static string Here => AppDomain.CurrentDomain.FriendlyName;

        [Fact]
        public void ItemReachesEveryHandlerInTheClientAsACopy()
        {
            var r = new AlterEventRepeater();
            // False from IsTransparentProxy shows the Item crossed as a serialized copy; the
            // matching Here shows the handler ran in the test's domain.
            r.alterEvent += (op, it) => got.Add($"{Here} {op} {it.GetType().Name} {RemotingServices.IsTransparentProxy(it)} 1");
            r.alterEvent += (op, it) => got.Add($"{Here} {op} {it.GetType().Name} {RemotingServices.IsTransparentProxy(it)} 2");
            Server.Send(r);
            Assert.Equal(new[] { $"{Here} New Item False 1", $"{Here} New Item False 2" }, got);
        }

        [Fact]
        public void IdentifierListReachesTheClient()
        {
            var r = new AlterEventRepeaterID();
            r.alterEventID += (op, ids) => got.Add($"{Here} {op} {string.Join(",", ids.ToArray())}");
            Server.Send(r);
            Assert.Equal(new[] { $"{Here} Change 3,1,4" }, got);
        }

        [Fact]
        public void AppClientReachesTheClientWithItsIDAndType()
        {
            var r = new AlterEventRepeaterClient();
            r.alterEventClient += (op, cli) => got.Add($"{Here} {op} {cli.ID} {cli.Type}");
            Server.Send(r);
            Assert.Equal(new[] { $"{Here} Delete 7 tablet" }, got);
        }

        [Fact]
        public void TableNumberReachesTheClient()
        {
            var r = new AlterEventRepeaterTable();
            r.alterEventTable += (op, t) => got.Add($"{Here} {op} {t}");
            Server.Send(r);
            Assert.Equal(new[] { $"{Here} Change 5" }, got);
        }

        [Fact]
        public void RemovedHandlersNoLongerRunAndWithNoneLeftTheNotificationIsDropped()
        {
            foreach (Type type in Repeaters)
            {
                var r = (MarshalByRefObject)Activator.CreateInstance(type);
                // Takes the first public event that the type exposes, so one loop handles all four
                // repeaters.
                EventInfo e = type.GetEvents()[0];
                int[] a = { 0 }, b = { 0 };
                Delegate da = Counter.For(e, a), db = Counter.For(e, b);
                e.AddEventHandler(r, da);
                e.AddEventHandler(r, db);
                // Trace: after the first Send, both counts are 1. After da is removed, only b
                // rises, to 2. After db is removed, the third Send runs no handler and throws
                // nothing, so the counts stay {1, 2}.
                Server.Send(r);
                e.RemoveEventHandler(r, da);
                Server.Send(r);
                e.RemoveEventHandler(r, db);
                Server.Send(r);
                Assert.Equal(new[] { 1, 2 }, new[] { a[0], b[0] });
            }
        }

        [Fact]
        public void SubscriptionsAndRemovalsFromSeveralThreadsAreNoneLost()
        {
            foreach (Type type in Repeaters)
            {
                var r = (MarshalByRefObject)Activator.CreateInstance(type);
                EventInfo e = type.GetEvents()[0];
                int[] kept = { 0 }, removed = { 0 };
                var threads = new Thread[8];
                for (int n = 0; n < threads.Length; n++)
                {
                    threads[n] = new Thread(() =>
                    {
                        // Each pass adds one handler that stays and one that is removed at once.
                        // With 8 threads × 1500 passes, 12000 handlers remain, and a lost add or
                        // remove would change either count.
                        for (int i = 0; i < 1500; i++)
                        {
                            Delegate gone = Counter.For(e, removed);
                            e.AddEventHandler(r, Counter.For(e, kept));
                            e.AddEventHandler(r, gone);
                            e.RemoveEventHandler(r, gone);
                        }
                    });
                    threads[n].Start();
                }
                foreach (Thread t in threads)
                    t.Join();
                Server.Send(r);
                Assert.Equal(new[] { 12000, 0 }, new[] { kept[0], removed[0] });
            }
        }

        [Fact]
        public void RepeatersHeldByTheServerHaveNoLease()
        {
            foreach (Type type in Repeaters)
            {
                var r = (MarshalByRefObject)Activator.CreateInstance(type);
                Server.Send(r);
                // A null lifetime service means no lease was created when the repeater was
                // marshaled, so no lease timeout ends it while the server holds its proxy.
                Assert.Null(RemotingServices.GetLifetimeService(r));
            }
        }
    }
}
