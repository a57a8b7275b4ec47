/*
 * Defines the data and callback plumbing a remoting server uses to notify clients of changes: a
 * serializable client record, an empty serializable item, an Operation enum, four delegate types
 * and four repeater classes. Each repeater derives from MarshalByRefObject and keeps one delegate
 * field that its event accessors update lock-free. A remote caller holding a reference to a
 * repeater calls Repeater through a proxy, and the subscribed handlers then run in the process
 * that created the repeater. Subscribers must be added before Repeater is called, or the call does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Lifetime;

namespace GardenData
{
    /// <summary>
    /// Class that represents an application client
    /// </summary>
    [Serializable]
    public class AppClient
    {
        public int ID;
        public string Type;
        /// <summary>
        /// Stores both arguments unchanged with no validation, so a null type string or any integer
        /// identifier is accepted.
        /// </summary>
        public AppClient(int i, string t)
        {
            ID = i;
            Type = t;
        }
    }

    /// <summary>
    /// Class that represents an item
    /// </summary>
    [Serializable]
    public class Item
    {
    }

    /// <summary>
    /// The other three repeaters repeat this exact pattern with a different delegate type, so any
    /// change to the accessor logic or forwarding here has a counterpart in each of them.
    /// </summary>
    public class AlterEventRepeater : MarshalByRefObject
    {
        /// <summary>
        /// Holds the current invocation list; it is null when nobody is subscribed and is only
        /// replaced, never mutated, by the event accessors below.
        /// </summary>
        AlterDelegate _alterEvent;
        public event AlterDelegate alterEvent
        {
            add
            {
                AlterDelegate oldHandler;
                AlterDelegate newHandler;
                // Takes a snapshot of the list; the loop below checks that nothing replaced it
                // before publishing the combined result.
                AlterDelegate startValue = _alterEvent;

                // If another thread swapped the field after the snapshot, CompareExchange returns
                // that newer list, which differs from oldHandler, so the loop retries using it as
                // the base. Example: A snapshots null, B stores h2 first, A's exchange returns h2
                // and A retries with Combine(h2, h1), so neither subscription is lost.
                do
                {
                    oldHandler = startValue;
                    // Combine returns a new delegate and leaves oldHandler intact; when oldHandler
                    // is null the result is just value.
                    newHandler = (AlterDelegate)Delegate.Combine(oldHandler, value);
                    // Writes newHandler only if the field still holds oldHandler, and in every
                    // case returns the value the field held, which drives the loop test.
                    startValue = System.Threading.Interlocked.
                      CompareExchange<AlterDelegate>(ref _alterEvent,
                                   newHandler, oldHandler);
                }
                while ((object)startValue != (object)oldHandler);
            }
            remove
            {
                AlterDelegate oldHandler;
                AlterDelegate newHandler;
                AlterDelegate startValue = _alterEvent;

                do
                {
                    oldHandler = startValue;
                    // Remove takes out the last occurrence of value; if value is not subscribed
                    // the same list comes back and the exchange succeeds without change, and
                    // removing the only handler leaves null.
                    newHandler = (AlterDelegate)Delegate.Remove(oldHandler, value);
                    startValue = System.Threading.Interlocked.
                      CompareExchange<AlterDelegate>(ref _alterEvent,
                                   newHandler, oldHandler);
                }
                while ((object)startValue != (object)oldHandler);
            }
        }
        /// <summary>
        /// This ensures that the repeater doesn't timeout
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // A null lease means the remoting lifetime manager keeps this object reachable for as
            // long as the hosting application domain lives.
            return null;
        }
        /// <summary>
        /// This passes the invocation from the server to the client
        /// representing an implemented delegate, hence causing it to be called
        /// in the client context.
        /// </summary>
        public void Repeater(Operation op, Item it)
        {
            // The null test skips invocation when there are no subscribers, since calling a null
            // delegate throws. Handlers run in subscription order; if one throws, later ones are
            // skipped and the exception reaches the caller of Repeater.
            if (_alterEvent != null)
                _alterEvent(op, it);
        }

    }
    public class AlterEventRepeaterID : MarshalByRefObject
    {
        /// <summary>
        /// Same role as the field in AlterEventRepeater, holding handlers that receive a list of
        /// identifiers.
        /// </summary>
        AlterDelegateID _alterEventID;
        public event AlterDelegateID alterEventID
        {
            add
            {
                AlterDelegateID oldHandler;
                AlterDelegateID newHandler;
                AlterDelegateID startValue = _alterEventID;

                do
                {
                    oldHandler = startValue;
                    newHandler = (AlterDelegateID)Delegate.Combine(oldHandler, value);
                    startValue = System.Threading.Interlocked.
                      CompareExchange<AlterDelegateID>(ref _alterEventID,
                                   newHandler, oldHandler);
                }
                while ((object)startValue != (object)oldHandler);
            }
            remove
            {
                AlterDelegateID oldHandler;
                AlterDelegateID newHandler;
                AlterDelegateID startValue = _alterEventID;

                do
                {
                    oldHandler = startValue;
                    newHandler = (AlterDelegateID)Delegate.Remove(oldHandler, value);
                    startValue = System.Threading.Interlocked.
                      CompareExchange<AlterDelegateID>(ref _alterEventID,
                                   newHandler, oldHandler);
                }
                while ((object)startValue != (object)oldHandler);
            }
        }
        /// <summary>
        /// This ensures that the repeater doesn't timeout
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        /// <summary>
        /// This passes the invocation from the server to the client
        /// representing an implemented delegate, hence causing it to be called
        /// in the client context.
        /// </summary>
        public void Repeater(Operation op, System.Collections.ArrayList id)
        {
            // Passes the list object straight through; the repeater does not inspect or check it,
            // so a null list reaches handlers as null.
            if (_alterEventID != null)
                _alterEventID(op, id);
        }

    }
    public class AlterEventRepeaterClient : MarshalByRefObject
    {
        /// <summary>
        /// Invocation list for handlers told about client records; null until the first
        /// subscription.
        /// </summary>
        AlterDelegateClient _alterEventClient;
        public event AlterDelegateClient alterEventClient
        {
            add
            {
                AlterDelegateClient oldHandler;
                AlterDelegateClient newHandler;
                AlterDelegateClient startValue = _alterEventClient;

                do
                {
                    oldHandler = startValue;
                    newHandler = (AlterDelegateClient)Delegate.Combine(oldHandler, value);
                    startValue = System.Threading.Interlocked.
                      CompareExchange<AlterDelegateClient>(ref _alterEventClient,
                                   newHandler, oldHandler);
                }
                while ((object)startValue != (object)oldHandler);
            }
            remove
            {
                AlterDelegateClient oldHandler;
                AlterDelegateClient newHandler;
                AlterDelegateClient startValue = _alterEventClient;

                do
                {
                    oldHandler = startValue;
                    newHandler = (AlterDelegateClient)Delegate.Remove(oldHandler, value);
                    startValue = System.Threading.Interlocked.
                      CompareExchange<AlterDelegateClient>(ref _alterEventClient,
                                   newHandler, oldHandler);
                }
                while ((object)startValue != (object)oldHandler);
            }
        }
        /// <summary>
        /// This ensures that the repeater doesn't timeout
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        /// <summary>
        /// This passes the invocation from the server to the client
        /// representing an implemented delegate, hence causing it to be called
        /// in the client context.
        /// </summary>
        public void Repeater(Operation op, AppClient cli)
        {
            // Same forwarding as the other repeaters, with the AppClient argument handed on as
            // received.
            if (_alterEventClient != null)
                _alterEventClient(op, cli);
        }

    }
    public class AlterEventRepeaterTable : MarshalByRefObject
    {
        /// <summary>
        /// Invocation list for handlers that receive a table number as a plain integer.
        /// </summary>
        AlterDelegateTable _alterEventTable;
        public event AlterDelegateTable alterEventTable
        {
            add
            {
                AlterDelegateTable oldHandler;
                AlterDelegateTable newHandler;
                AlterDelegateTable startValue = _alterEventTable;

                do
                {
                    oldHandler = startValue;
                    newHandler = (AlterDelegateTable)Delegate.Combine(oldHandler, value);
                    startValue = System.Threading.Interlocked.
                      CompareExchange<AlterDelegateTable>(ref _alterEventTable,
                                   newHandler, oldHandler);
                }
                while ((object)startValue != (object)oldHandler);
            }
            remove
            {
                AlterDelegateTable oldHandler;
                AlterDelegateTable newHandler;
                AlterDelegateTable startValue = _alterEventTable;

                do
                {
                    oldHandler = startValue;
                    newHandler = (AlterDelegateTable)Delegate.Remove(oldHandler, value);
                    startValue = System.Threading.Interlocked.
                      CompareExchange<AlterDelegateTable>(ref _alterEventTable,
                                   newHandler, oldHandler);
                }
                while ((object)startValue != (object)oldHandler);
            }
        }
        /// <summary>
        /// This ensures that the repeater doesn't timeout
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        /// <summary>
        /// This passes the invocation from the server to the client
        /// representing an implemented delegate, hence causing it to be called
        /// in the client context.
        /// </summary>
        public void Repeater(Operation op, int t)
        {
            // The integer is forwarded as given, with no range check on the table number.
            if (_alterEventTable != null)
                _alterEventTable(op, t);
        }

    }


    


    // --------- FOR CLIENTS NOTIFICATION

    public delegate void AlterDelegate(Operation op, Item item);
    /// <summary>
    /// Each delegate pairs an Operation with the affected data and matches the Repeater signature
    /// of the class named after it.
    /// </summary>
    public delegate void AlterDelegateClient(Operation op, AppClient cli);
    public delegate void AlterDelegateID(Operation op, System.Collections.ArrayList id);
    public delegate void AlterDelegateTable(Operation op, int table);

    /// <summary>
    /// Values take implicit numbering, so New is 0, Change is 1 and Delete is 2; reordering them
    /// changes these numbers.
    /// </summary>
    public enum Operation { New, Change, Delete, };
}
