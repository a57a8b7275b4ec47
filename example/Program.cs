using System;
using System.Collections;

namespace GardenData.Example
{
    /// <summary>
    /// The server's part: created in a second AppDomain, it is handed the client's repeaters by
    /// reference and calls Repeater on their proxies.
    /// </summary>
    public class Server : MarshalByRefObject
    {
        public void Notify(AlterEventRepeater items, AlterEventRepeaterID ids,
            AlterEventRepeaterClient clients, AlterEventRepeaterTable tables)
        {
            items.Repeater(Operation.New, new Item());
            ids.Repeater(Operation.Delete, new ArrayList { 4, 8, 15 });
            clients.Repeater(Operation.New, new AppClient(1, "Kitchen"));
            tables.Repeater(Operation.Change, 12);
        }
    }

    /// <summary>
    /// The client's part: subscribes a handler to each repeater, each printing what it received
    /// and the domain it ran in.
    /// </summary>
    public static class Program
    {
        static string Here => AppDomain.CurrentDomain.FriendlyName;

        public static void Main()
        {
            var items = new AlterEventRepeater();
            var ids = new AlterEventRepeaterID();
            var clients = new AlterEventRepeaterClient();
            var tables = new AlterEventRepeaterTable();
            items.alterEvent += (op, it) => Console.WriteLine($"{op} {it.GetType().Name}, in {Here}");
            ids.alterEventID += (op, id) => Console.WriteLine($"{op} IDs {string.Join(", ", id.ToArray())}, in {Here}");
            clients.alterEventClient += (op, cli) => Console.WriteLine($"{op} AppClient {cli.ID} {cli.Type}, in {Here}");
            tables.alterEventTable += (op, t) => Console.WriteLine($"{op} table {t}, in {Here}");

            AppDomain domain = AppDomain.CreateDomain("server", null, AppDomain.CurrentDomain.SetupInformation);
            var server = (Server)domain.CreateInstanceAndUnwrap(typeof(Server).Assembly.FullName, typeof(Server).FullName);
            server.Notify(items, ids, clients, tables);
            AppDomain.Unload(domain);
        }
    }
}
