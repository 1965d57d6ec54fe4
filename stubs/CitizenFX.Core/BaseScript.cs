// Stand-in for the FiveM (CitizenFX) script runtime: BaseScript with its events, ticks and exports,
// FromSource and Debug. Not the real CitizenFX.Core: Host.cs runs the scripts written against it.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;

namespace CitizenFX.Core
{
    public abstract class BaseScript
    {
        // The player whose client runs this script; null for a server script.
        internal readonly Player Owner = Host.Current.Creating;

        public EventHandlerDictionary EventHandlers { get; } = new EventHandlerDictionary();
        public ExportDictionary Exports { get; } = new ExportDictionary();
        protected event Func<Task> Tick;
        internal Delegate[] TickHandlers => Tick?.GetInvocationList() ?? new Delegate[0];

        /// <summary>
        /// Waits in game time, which moves only as the host runs frames, not by the wall clock, and
        /// resolves no sooner than the next frame.
        /// </summary>
        public static Task Delay(int ms) => Host.Current.Delay(ms);

        public void TriggerServerEvent(string eventName, params object[] args) => Host.Current.ServerEvent(Owner, eventName, args);

        public static void TriggerClientEvent(string eventName, params object[] args)
        {
            foreach (var player in Host.Current.Players) Host.Current.ClientEvent(player, eventName, args);
        }

        // Reaches this side's own handlers of that name at once.
        public void TriggerEvent(string eventName, params object[] args) => Host.Current.Dispatch(Owner, null, eventName, args);
    }

    public class EventHandlerDictionary
    {
        readonly Dictionary<string, EventHandlerEntry> entries = new Dictionary<string, EventHandlerEntry>();

        public EventHandlerEntry this[string eventName]
        {
            get
            {
                if (!entries.TryGetValue(eventName, out var entry)) entries[eventName] = entry = new EventHandlerEntry();
                return entry;
            }
            set => entries[eventName] = value;
        }

        internal IEnumerable<Delegate> HandlersOf(string eventName) =>
            entries.TryGetValue(eventName, out var entry) ? entry.Handlers.ToArray() : new Delegate[0];
    }

    public class EventHandlerEntry
    {
        internal readonly List<Delegate> Handlers = new List<Delegate>();

        /// <summary>
        /// Only adding is defined; CitizenFX's entry also takes -= to remove a handler.
        /// </summary>
        public static EventHandlerEntry operator +(EventHandlerEntry entry, Delegate handler)
        {
            entry.Handlers.Add(handler);
            return entry;
        }
    }

    public class ExportDictionary
    {
        public dynamic this[string resourceName] => new ResourceExports(resourceName);

        class ResourceExports : DynamicObject
        {
            readonly string resourceName;
            public ResourceExports(string resourceName) { this.resourceName = resourceName; }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                result = Host.Current.CallExport(resourceName, binder.Name, args);
                return true;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class FromSourceAttribute : Attribute { }

    public static class Debug
    {
        public static void WriteLine(string message) => Host.Current.Print(message);
    }
}
