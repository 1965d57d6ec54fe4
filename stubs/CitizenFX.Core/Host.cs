// Host for the CitizenFX stand-in: plays FXServer and one game client in one process, over one
// world, on one thread. It starts a resource's scripts from their folder as FiveM does, connects
// players, keeps convars, runs frames, types console lines and presses controls. The example
// program and the tests drive the resource through it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CitizenFX.Core
{
    public class Host
    {
        public const int FrameMs = 16;
        public static Host Current { get; private set; }

        public int GameTime { get; private set; }
        public string ResourceName { get; private set; }
        public Player LocalPlayer { get; private set; }
        public readonly List<string> Printed = new List<string>();
        public readonly List<WorldEntity> Entities = new List<WorldEntity>();
        public readonly List<Player> Players = new List<Player>();
        public readonly List<BaseScript> Scripts = new List<BaseScript>();
        internal readonly Dictionary<string, string> Convars = new Dictionary<string, string>();

        internal Player Creating;
        internal string Text;
        internal readonly Dictionary<string, Delegate> Commands = new Dictionary<string, Delegate>();
        internal readonly Dictionary<int, WorldEntity> RayHits = new Dictionary<int, WorldEntity>();
        internal readonly HashSet<int> Controlled = new HashSet<int>();
        internal readonly HashSet<object> Loaded = new HashSet<object>();
        internal readonly Dictionary<int, int> Held = new Dictionary<int, int>();
        internal readonly HashSet<int> JustPressed = new HashSet<int>();

        readonly FrameContext context = new FrameContext();
        readonly List<Action> inbox = new List<Action>();
        readonly List<(int frame, int due, TaskCompletionSource<bool> done)> timers = new List<(int, int, TaskCompletionSource<bool>)>();
        readonly Dictionary<Delegate, Task> running = new Dictionary<Delegate, Task>();
        readonly Dictionary<string, Dictionary<string, Delegate>> exports = new Dictionary<string, Dictionary<string, Delegate>>();
        HashSet<string> drawnBefore = new HashSet<string>(), drawnNow = new HashSet<string>();
        string folder;
        bool stopped;
        int frame, nextHandle = 10000, nextNetworkId = 1;

        public Host() { Current = this; }

        // Starts the resource's server scripts from its folder.
        public void Start(string resourceName, string resourceFolder)
        {
            ResourceName = resourceName;
            folder = resourceFolder;
            In(() => CreateScripts(null));
        }

        // Connects a player: a ped (the first one with a vehicle parked ahead of it) and, with
        // client, the resource's client scripts. The first such player is the local one.
        public Player Connect(string discordId = null, bool client = true)
        {
            var player = new Player { Handle = (Players.Count + 1).ToString(), HasClient = client };
            player.Identifiers.Add("license:" + Guid.NewGuid().ToString("N"));
            if (discordId != null) player.Identifiers.Add("discord:" + discordId);
            var ped = Create(EntityKind.Ped, (uint)Native.API.GetHashKey("mp_m_freemode_01"), new Vector3(Players.Count * 10, 0, 0), true);
            ped.Weapon = (uint)Native.API.GetHashKey("WEAPON_UNARMED");
            player.PedHandle = ped.Handle;
            Players.Add(player);
            if (client && LocalPlayer == null)
            {
                LocalPlayer = player;
                Create(EntityKind.Vehicle, (uint)Native.API.GetHashKey("adder"), ped.Offset(new Vector3(0, 4, 0)), true);
            }
            if (client) In(() => CreateScripts(player));
            return player;
        }

        public void SetConvar(string name, string value) => Convars[name] = value;

        public void AddExport(string resourceName, string exportName, Delegate function)
        {
            if (!exports.ContainsKey(resourceName)) exports[resourceName] = new Dictionary<string, Delegate>();
            exports[resourceName][exportName] = function;
        }

        public Player FindPlayer(string handle) => Players.First(p => p.Handle == handle);

        public WorldEntity Get(int handle) => Entities.FirstOrDefault(e => e.Handle == handle);

        // Runs a console line: a registered command, with or without its leading '/'.
        public void Type(string line) => In(() =>
        {
            line = line.Trim().TrimStart('/');
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            if (!Commands.TryGetValue(words[0].ToLowerInvariant(), out var handler))
            {
                Print($"No such command {words[0]}.");
                return;
            }
            var arguments = words.Skip(1).Cast<object>().ToList();
            Guard(() => handler.DynamicInvoke(handler.Method.GetParameters().Length == 0 ? new object[0] : new object[] { 0, arguments, line }), words[0]);
        });

        // Holds a control for the next frames; it is just pressed on the first of them.
        public void Hold(int control, int frames)
        {
            Held[control] = frames;
            JustPressed.Add(control);
        }

        public void RunFrames(int count) => In(() =>
        {
            for (int i = 0; i < count; i++) Frame();
        });

        /// <summary>
        /// Rounds up to whole frames of 16 ms: Wait(2000) runs 125 frames and Wait(1) runs one.
        /// </summary>
        public void Wait(int ms) => RunFrames((ms + FrameMs - 1) / FrameMs);

        // Network events: they arrive at the next frame.
        public void ServerEvent(Player source, string eventName, params object[] args) =>
            inbox.Add(() => Dispatch(null, source, eventName, args));

        public void ClientEvent(Player target, string eventName, params object[] args)
        {
            if (target.HasClient) inbox.Add(() => Dispatch(target, null, eventName, args));
        }

        public void Print(string line)
        {
            Printed.Add(line);
            Console.WriteLine(line);
        }

        internal void Dispatch(Player client, Player source, string eventName, object[] args)
        {
            if (stopped) return;
            foreach (var script in Scripts.Where(s => s.Owner == client).ToList())
                foreach (var handler in script.EventHandlers.HandlersOf(eventName))
                    Guard(() => handler.DynamicInvoke(Arguments(handler.Method.GetParameters(), source, args)), eventName);
        }

        /// <summary>
        /// Due at the current game time plus ms, but only from the frame after the call, so
        /// Delay(0) resolves on the next frame.
        /// </summary>
        internal Task Delay(int ms)
        {
            var done = new TaskCompletionSource<bool>();
            timers.Add((frame, GameTime + ms, done));
            return done.Task;
        }

        internal WorldEntity Create(EntityKind kind, uint model, Vector3 position, bool networked)
        {
            var entity = new WorldEntity { Handle = nextHandle++, Kind = kind, Model = model, Position = position, NetworkId = networked ? nextNetworkId++ : 0 };
            Entities.Add(entity);
            return entity;
        }

        // The nearest vehicle or ped along the segment, but the ignored one.
        internal int Raycast(Vector3 from, Vector3 to, int ignore)
        {
            float dx = to.X - from.X, dy = to.Y - from.Y, dz = to.Z - from.Z, length = dx * dx + dy * dy + dz * dz;
            WorldEntity nearest = null;
            float nearestAlong = float.MaxValue;
            foreach (var e in Entities.Where(e => e.Kind != EntityKind.Object && e.Handle != ignore))
            {
                var p = e.Position;
                // Only peds and vehicles whose centre lies within 1.5 units of the segment are
                // hit, with no world geometry; along is the closest point's share of the segment,
                // clamped to 0 to 1.
                float along = Math.Max(0, Math.Min(1, ((p.X - from.X) * dx + (p.Y - from.Y) * dy + (p.Z - from.Z) * dz) / length));
                float ox = p.X - from.X - along * dx, oy = p.Y - from.Y - along * dy, oz = p.Z - from.Z - along * dz;
                if (ox * ox + oy * oy + oz * oz <= 1.5f * 1.5f && along < nearestAlong)
                {
                    nearest = e;
                    nearestAlong = along;
                }
            }
            RayHits[RayHits.Count + 1] = nearest;
            return RayHits.Count;
        }

        /// <summary>
        /// Prints a text only when it was not drawn in the previous frame, so a label drawn every
        /// frame appears once in the console.
        /// </summary>
        internal void Draw(string text)
        {
            if (drawnNow.Add(text) && !drawnBefore.Contains(text)) Print(text);
        }

        internal object CallExport(string resourceName, string exportName, object[] args)
        {
            if (!exports.TryGetValue(resourceName, out var set) || !set.TryGetValue(exportName, out var function))
                throw new InvalidOperationException($"No such export {exportName} in resource {resourceName}.");
            return function.DynamicInvoke(args);
        }

        internal string LoadResourceFile(string resourceName, string fileName)
        {
            var path = Path.Combine(folder, fileName);
            return resourceName == ResourceName && File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>
        /// Stops only this resource: it clears its commands, and from then on events, timers and
        /// ticks are skipped, but the scripts stay loaded.
        /// </summary>
        internal bool Stop(string resourceName)
        {
            if (resourceName != ResourceName || stopped) return false;
            stopped = true;
            Commands.Clear();
            Print($"Stopping resource {resourceName}");
            return true;
        }

        /// <summary>
        /// One frame runs in a fixed order: vehicle entry, queued network events, due timers,
        /// posted continuations, tick handlers, continuations again, and then held controls count
        /// down.
        /// </summary>
        void Frame()
        {
            frame++;
            GameTime += FrameMs;
            if (!stopped)
            {
                if (JustPressed.Contains(23)) EnterOrLeaveVehicle();
                var events = inbox.ToList();
                inbox.Clear();
                events.ForEach(e => e());
                foreach (var timer in timers.Where(t => t.frame < frame && t.due <= GameTime).ToList())
                {
                    timers.Remove(timer);
                    timer.done.SetResult(true);
                }
                context.Drain(this);
                RunTicks();
                context.Drain(this);
            }
            JustPressed.Clear();
            foreach (var control in Held.Keys.ToList())
                if (--Held[control] <= 0) Held.Remove(control);
            drawnBefore = drawnNow;
            drawnNow = new HashSet<string>();
        }

        // A tick handler starts again only once its last run has finished.
        void RunTicks()
        {
            foreach (var run in running.Where(r => r.Value.IsCompleted).ToList())
            {
                if (run.Value.IsFaulted) Print($"Error in tick {run.Key.Method.Name}: {run.Value.Exception.InnerException.Message}");
                running.Remove(run.Key);
            }
            foreach (var script in Scripts.ToList())
                foreach (Func<Task> tick in script.TickHandlers)
                    if (!running.ContainsKey(tick)) Guard(() => running[tick] = tick(), tick.Method.Name);
        }

        /// <summary>
        /// Entering attaches the ped at once to the nearest vehicle under 5 units away; leaving
        /// drops it 2 units along -X from where it sat.
        /// </summary>
        void EnterOrLeaveVehicle()
        {
            var ped = Get(LocalPlayer.PedHandle);
            var at = ped.Position;
            if (ped.AttachedTo != null)
            {
                ped.AttachedTo = null;
                ped.Position = new Vector3(at.X - 2, at.Y, at.Z);
                return;
            }
            ped.AttachedTo = Entities.Where(e => e.Kind == EntityKind.Vehicle)
                .Select(e => (vehicle: e, distance: Native.API.GetDistanceBetweenCoords(at.X, at.Y, at.Z, e.Position.X, e.Position.Y, e.Position.Z, true)))
                .Where(v => v.distance < 5).OrderBy(v => v.distance).Select(v => v.vehicle).FirstOrDefault();
            ped.AttachOffset = new Vector3();
        }

        // Creates the BaseScripts of the assemblies that fxmanifest.lua names for this side: its
        // server scripts, or its client scripts and the assemblies in its files.
        void CreateScripts(Player owner)
        {
            var manifest = File.ReadAllText(Path.Combine(folder, "fxmanifest.lua"));
            // Reads only entries with a braced list or a single-quoted name, so double-quoted Lua
            // strings are missed. Keys starting with server go to the server side and all others,
            // shared ones included, go to clients, unlike FiveM, which loads shared scripts on
            // both sides.
            var names = Regex.Matches(manifest, @"(\w+)\s*(\{[^}]*\}|'[^']*')").Cast<Match>()
                .Where(m => m.Groups[1].Value.StartsWith("server") == (owner == null))
                .SelectMany(m => Regex.Matches(m.Groups[2].Value, @"'([^']+)\.dll'").Cast<Match>())
                .Select(m => m.Groups[1].Value);
            Creating = owner;
            foreach (var name in names)
                foreach (var type in Assembly.Load(new AssemblyName(name)).GetTypes().Where(t => t.IsSubclassOf(typeof(BaseScript)) && !t.IsAbstract))
                    Scripts.Add((BaseScript)Activator.CreateInstance(type));
            Creating = null;
        }

        static object[] Arguments(ParameterInfo[] parameters, Player source, object[] args)
        {
            int next = 0;
            return parameters.Select(p =>
                p.GetCustomAttribute<FromSourceAttribute>() != null ? source
                : next < args.Length ? Convert(args[next++], p.ParameterType)
                : p.HasDefaultValue ? p.DefaultValue
                : null).ToArray();
        }

        static object Convert(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            return value == null || target.IsInstanceOfType(value) ? value : System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        internal void Guard(Action action, string what)
        {
            try { action(); }
            catch (Exception e)
            {
                Print($"Error in {what}: {(e is TargetInvocationException ? e.InnerException : e).Message}");
            }
        }

        // Calls into the scripts with the frame thread's context, so that their awaits come back to it.
        void In(Action action)
        {
            var previous = SynchronizationContext.Current;
            Current = this;
            SynchronizationContext.SetSynchronizationContext(context);
            try { action(); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        class FrameContext : SynchronizationContext
        {
            readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
            public override void Post(SendOrPostCallback callback, object state) => queue.Enqueue(() => callback(state));
            public override void Send(SendOrPostCallback callback, object state) => Post(callback, state);
            public override SynchronizationContext CreateCopy() => this;

            public void Drain(Host host)
            {
                while (queue.TryDequeue(out var action)) host.Guard(action, "continuation");
            }
        }
    }
}
