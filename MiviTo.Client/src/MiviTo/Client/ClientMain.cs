/*
 * Lets a player pick a prop model from a JSON list or by name, preview it locally in front of
 * them, nudge and rotate it with held controls, and then have the server create a networked copy
 * that is either frozen or left loose. Start-up is gated: StartScript sends a configured key to
 * the server, waits for DesyncReturn to fill DesyncKey, and only registers the commands and menu
 * when the two match; SetPermissions can also start it. SpawnObject fills the shared fields prop,
 * editMode, x/y/z, px/py/pz, entityId and attachTarget, and ObjectMoverTick reads them every
 * frame. On placement, the tick waits until the server's SpawnedObject event sets _SpawnedObject.
 * Once Desync sets desynced, starting, the spawner command and deletions are blocked.
 */
#region --usings
using Config.Reader;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using MenuAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
#endregion

namespace MiviTo.Client
{
    /// <summary>
    /// Server events are hooked in the constructor, and all spawning state lives in instance fields
    /// because the tick handlers, command lambdas and event handlers share it.
    /// </summary>
    public class ClientMain : BaseScript
    {
        // Menu
        private Menu objmenu = new Menu("Object Spawner", "Choose an Object to Spawn");
        /// <summary>
        /// Two keys are read from the [settings] section: DesyncKey, sent to the server at
        /// start-up, and allowAnyModel, which defaults to true and allows typed model names in
        /// /spawner.
        /// </summary>
        private iniconfig config = new iniconfig("TelleRen-ObjectSpawner", "settings.ini");
        /// <summary>
        /// SyncSpawned replaces this list as a whole, and Export reads it.
        /// </summary>
        private List<TelleRen.Models.spawned> spawnedItems = new List<TelleRen.Models.spawned>();
        /// <summary>
        /// Set to true when the preview is attached to the player's own hand, and cleared on cancel
        /// or deletion.
        /// </summary>
        bool meAttached = false;
        // spawned
        private bool FirstRun = true;
        /// <summary>
        /// True while a preview prop is under ObjectMoverTick control; the tick removes itself when
        /// this is false.
        /// </summary>
        private bool editMode = false;
        /// <summary>
        /// Handle of the local, non-networked preview prop; -1 means there is no preview.
        /// </summary>
        private int prop = -1;
        /// <summary>
        /// Set by any movement input and cleared only on place or cancel, so after the first nudge
        /// every later tick rewrites the preview's position and rotation.
        /// </summary>
        private bool changed = false;
        /// <summary>
        /// Shape of each entry in SpawnableObjects.json: name is the model name hashed for
        /// spawning, and friendlyName is the menu label and sort key.
        /// </summary>
        public class SpawnableObject
        {
            public string name { get; set; }
            public string friendlyName { get; set; }
        }
        /// <summary>
        /// Stays empty if the JSON file is missing or malformed, and the menu then opens with no
        /// items.
        /// </summary>
        private List<SpawnableObject> objects = new List<SpawnableObject>(); 
        /// <summary>
        /// Handle of the entity the preview attaches to; -1 means world placement. Only /spawner
        /// sets it, so menu picks reuse the target from the last command.
        /// </summary>
        private int entityId = -1;
        /// <summary>
        /// Starting coordinates of the latest spawn.
        /// </summary>
        private Vector3 ecoords = new Vector3();
        /// <summary>
        /// For world placement these hold the preview's world coordinates; for attached placement
        /// they are offsets from the bone. SpawnObject resets them to (0, 0, 1), so an attached
        /// preview starts one unit above the bone.
        /// </summary>
        private float x = 0.0f;
        private float y = 0.0f;
        private float z = 0.0f;
        /// <summary>
        /// Rotation in degrees: world rotation for world props, and rotation relative to the bone
        /// for attached ones.
        /// </summary>
        private float px = 0.0f;
        private float py = 0.0f;
        private float pz = 0.0f;
        /// <summary>
        /// Position step per frame, recomputed every tick from the held modifiers: 0.1 with control
        /// 21 held, otherwise 0.01.
        /// </summary>
        private float tol = 0.01f;
        /// <summary>
        /// Rotation step per frame: 10 with control 21 held, 0.1 with control 19 held, otherwise 1.
        /// Holding a rotate control for 90 frames at the default step turns the prop 90 degrees.
        /// </summary>
        private float tolr = 1.0f;
        /// <summary>
        /// One of "w" (world), "v" (vehicle roof bone) or "me" (the player's right-hand bone).
        /// </summary>
        private string attachTarget = "w";
        /// <summary>
        /// Comma-separated handles, one appended per SpawnObject call.
        /// </summary>
        private string entities = "";
        /// <summary>
        /// Holds the server's last permission answer; a true answer starts the spawner.
        /// </summary>
        private bool hasPerms = true;
        /// <summary>
        /// When true, each successful placement at once opens a new preview of the same model with
        /// the same rotation, so the player keeps placing until they cancel.
        /// </summary>
        private bool duplicate = true;
        public ClientMain()
        {
            EventHandlers["TelleRen-ObjectSpawner:StartScript"] += new Action<string>(StartScript);
            EventHandlers["TelleRen-ObjectSpawner:DesyncReturn"] += new Action<string>(DesyncReturn);
            EventHandlers["TelleRen-ObjectSpawner:Desync"] += new Action(Desync);
            EventHandlers["TelleRen-ObjectSpawner:SetPermissions"] += new Action<bool>(SetPermissions);
            EventHandlers["TelleRen-ObjectSpawner:SyncSpawned"] += new Action<string>(SyncSpawned);
            // Lets the server open a preview with a given model, position, rotation and save
            // group.
            EventHandlers["TelleRen-ObjectSpawner:SpawnObject_c"] += new Action<string, Vector3?, Vector3?, string>(SpawnObject);
            // The server's answer to a placement request, carrying the new prop's network ID and
            // its rotation.
            EventHandlers["TelleRen-ObjectSpawner:SpawnedObject"] += new Action<int, float, float, float>(SpawnedObject);
            // Removed again inside OnPlayerSpawned, so the handler runs only once.
            Tick += OnPlayerSpawned;
        }
        /// <summary>
        /// Model name of the current preview, reused for the server request and for the duplicate
        /// preview.
        /// </summary>
        string ObjectSpawned = "";
        /// <summary>
        /// -1 while a server answer is awaited; SpawnedObject sets it to a network ID, which the
        /// tick then swaps for the local entity handle.
        /// </summary>
        int _SpawnedObject = -1;
        string _SaveGroup = "";
        /// <summary>
        /// Nothing in this class resets it once the Desync event sets it.
        /// </summary>
        private bool desynced = false;
        /// <summary>
        /// Empty while the server's reply is pending; StartScript polls it every frame.
        /// </summary>
        private string DesyncKey = "";
        private bool isStarted = false;
        /// <summary>
        /// Game timer value in milliseconds of the last placement; another placement within 1000 ms
        /// is ignored, so a held or repeated key cannot send two requests at once.
        /// </summary>
        private float LastPlaced = 0f;
        /// <summary>
        /// A new displayText call sets this to false to end any older display loop.
        /// </summary>
        private bool displaying = false;
        private void DesyncReturn(string s)
        {
            DesyncKey = s;
        }
        /// <summary>
        /// Both outcomes set isStarted, so later StartScript events do nothing. The wait has no
        /// time limit and runs until DesyncReturn delivers a non-empty key, and the spawner starts
        /// only when that key equals the prophandle argument.
        /// </summary>
        private async void StartScript(string prophandle)
        {
            if (!isStarted && !desynced)
            {
                // Cleared before the request so a key left over from an earlier reply cannot end
                // the wait below.
                DesyncKey = "";
                TriggerServerEvent("TelleRen-ObjectSpawner:DesyncProtector", config.GetStringValue("settings", "DesyncKey", "111111111111"));
                while (DesyncKey == "")
                {
                    await Delay(1);
                }
                
                // On a mismatch the spawner stays off, although a later SetPermissions(true) still
                // calls StartSpawner.
                if (prophandle != DesyncKey)
                {
                    isStarted = true;
                    Debug.WriteLine("Not started");
                    return;

                } else
                {
                    Debug.WriteLine("starting...");
                    StartSpawner();
                    isStarted = true;
 
                }
            }
        }
        /// <summary>
        /// Registers the commands, suggestions and menu. It is async void, so callers continue
        /// while LoadObjects is still running.
        /// </summary>
        private async void StartSpawner()
        {
            if (FirstRun && !desynced)
            {
                Debug.WriteLine("first run");
                // A toggle key of -1 turns off the menu's default key, so the menu opens only
                // through /spawner.
                MenuController.MenuToggleKey = (Control)(-1);
                MenuController.EnableMenuToggleKeyOnController = false;
                // Awaited so the object list and the menu's select handler exist before any
                // command can open the menu.
                await LoadObjects();
                API.RegisterCommand("clearer", new Action(ClearClosest), false);
                API.RegisterCommand("deleter", new Action(DeleteClosest), false);
                API.RegisterCommand("exporter", new Action(Export), false);
                // Arguments: target, then an optional model name, then an optional save group.
                // "/spawner v" targets the vehicle, "/spawner me" the player, and "/spawner" or
                // "/spawner x" the world.
                API.RegisterCommand("spawner", new Action<int, List<object>, string>((source, arguments, raw) =>
                {
                    if (desynced) return;
                    if (arguments != null && arguments.Count >= 1)
                    {
                        string attach = arguments.First().ToString().ToLower();
                        if (attach == "v" || attach == "me")
                        {
                            attachTarget = attach;
                        }
                        else
                        {
                            attachTarget = "w";
                        }
                    }
                    else
                    {
                        attachTarget = "w";
                    }
                    // In the "me" branch, entityId is the player's own ped.
                    if (attachTarget == "v")
                    {
                        displayText("Attaching to Vehicle", 255, 255, 255, 255, 4000);
                        if (Game.PlayerPed.IsInVehicle())
                        {
                            entityId = Game.PlayerPed.CurrentVehicle.Handle;
                        }
                        else
                        {
                            // If the player is not in a vehicle, a raycast in front of them picks
                            // a vehicle. GetNearestVehicle returns -1 when nothing is hit, and that
                            // aborts the spawn.
                            entityId = GetNearestVehicle();
                        }
                        if (entityId == -1)
                        {
                            displayText("no vehicle found", 255, 0, 0, 255, 4000);
                            return;
                        }
                    }
                    else if (attachTarget == "me")
                    {
                        displayText("Attaching to Person", 255, 255, 255, 255, 4000);
                        entityId = Game.PlayerPed.Handle;
                    }
                    else
                    {
                        displayText("Attaching to World", 255, 255, 255, 255, 4000);
                        entityId = -1;
                        attachTarget = "w";
                    }
                    // The typed model is used only when the second argument is non-empty and
                    // allowAnyModel is true; otherwise the menu opens. The save group is taken
                    // only when there are exactly three arguments, so "/spawner w propname grp"
                    // uses "grp", and a fourth argument leaves it empty.
                    if (arguments.Count > 1 && !string.IsNullOrEmpty(arguments[1].ToString()) && config.GetBoolValue("settings", "allowAnyModel", true))
                    {
                        if (arguments.Count == 3)
                        {
                            SpawnObject(arguments[1].ToString(), null, null, arguments[2].ToString());
                        }
                        else
                        {
                            SpawnObject(arguments[1].ToString(), null, null, "");
                        }
                    }
                    else
                    {
                        OpenMenu();
                    }
                }), false);
                TriggerEvent("chat:addSuggestion", "/deleter", "Deletes closest object you have spawned");
                TriggerEvent("chat:addSuggestion", "/clearer", "Clears closest object no matter who spawned it");
                // When typed models are not allowed, the suggestion shows only the target
                // parameter.
                if (config.GetBoolValue("settings", "allowAnyModel", true))
                {
                    TriggerEvent("chat:addSuggestion", "/spawner", "Spawn objects on demand", new[] { new { name = "Attaching to...", help = "w for world or v for closest vehicle or vehicle you are in" }, new { name = "Custom Prop", help = "[optional] the name of a model you want to spawn" } });
                }
                else
                {
                    TriggerEvent("chat:addSuggestion", "/spawner", "Spawn objects on demand", new[] { new { name = "Attaching to...", help = "w for world or v for closest vehicle or vehicle you are in" } });
                }
                // Cleared only after everything is registered, so a second call logs "already
                // running?" instead of adding duplicate commands.
                FirstRun = false;
                Debug.WriteLine("Object Spawner Started");
            }
            else
            {
                Debug.WriteLine("already running?");
            }
        }
        /// <summary>
        /// Waits 1.2 s before telling the server the player has spawned, then unsubscribes, so this
        /// runs once per script load.
        /// </summary>
        async Task OnPlayerSpawned()
        {
            await Delay(1200);
            TriggerServerEvent("TelleRen-ObjectSpawner:PlayerSpawned");
            Tick -= OnPlayerSpawned;
        }

        private void SyncSpawned(string data)
        {
            spawnedItems = JsonConvert.DeserializeObject<List<TelleRen.Models.spawned>>(data);
        }
        private void SetPermissions(bool result)
        {
            hasPerms = result;
            if(hasPerms)
            {
                StartSpawner();
            }
        }
        /// <summary>
        /// The menu is rebuilt on every open; each item's description holds the model name that the
        /// select handler spawns.
        /// </summary>
        private void OpenMenu()
        {
            objmenu.ClearMenuItems();
            foreach (SpawnableObject item in objects)
            {
                objmenu.AddMenuItem(new MenuItem(item.friendlyName, item.name)
                {
                    Enabled = true
                });
            }
            objmenu.OpenMenu();
        }

        private void CloseMenu()
        {
            objmenu.CloseMenu();
        }
        
        /// <summary>
        /// Scans every prop whose "spawner" state value equals this player's ped handle as a
        /// string, which placement sets, and picks the nearest one under 100 units away. If the
        /// player's props are 3 and 7 units away, the one at 3 is deleted; a prop 120 units away is
        /// never picked.
        /// </summary>
        private void DeleteClosest()
        {
            int closestObj = 0;
            float closestDist = 100;
            int co = -1;
            foreach (Prop item in World.GetAllProps())
            {
                if (item.Exists() && item.State.Get("spawner") != null && item.State.Get("spawner").ToString() == Game.PlayerPed.Handle.ToString())
                {
                    int entity = item.Handle;
                    Vector3 epos = API.GetEntityCoords(entity, false);
                    float d = API.GetDistanceBetweenCoords(Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, epos.X, epos.Y, epos.Z, true);
                    if (d < closestDist)
                    {
                        closestObj = entity;
                        closestDist = d;
                    }
                }
            }
            // A result of 0 means no prop qualified.
            if (closestObj > 0)
            {
                if (API.DoesEntityExist(closestObj) && API.IsEntityAnObject(closestObj) && !desynced)
                {
                    // The network ID is read and sent first because DeleteEntity takes the handle
                    // by ref and the next line then loses it.
                    TriggerServerEvent("TelleRen-ObjectSpawner:DeleteObject", API.NetworkGetNetworkIdFromEntity(closestObj));
                    API.DeleteEntity(ref closestObj);
                    entities.Replace(co.ToString() + ",", "");
                    
                    meAttached = false;
                    
                }
            }
            else
            {
                displayText("Did not find a spawnable object near you to delete.", 255, 0, 0, 255, 4000);
            }
        }
        /// <summary>
        /// Like DeleteClosest, but if none of the player's own props is within 100 units it falls
        /// back to the nearest prop with any "spawner" value. It takes network control before
        /// deleting and, unlike DeleteClosest, sends nothing to the server.
        /// </summary>
        private async void ClearClosest()
        {
            int closestObj = 0;
            float closestDist = 100;
            int co = -1;
            foreach (Prop item in World.GetAllProps())
            {
                if (item.Exists() && item.State.Get("spawner") != null && item.State.Get("spawner").ToString() == Game.PlayerPed.Handle.ToString())
                {
                    int entity = item.Handle;
                    Vector3 epos = API.GetEntityCoords(entity, false);
                    float d = API.GetDistanceBetweenCoords(Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, epos.X, epos.Y, epos.Z, true);
                    if (d < closestDist)
                    {
                        closestObj = entity;
                        closestDist = d;
                    }
                }
            }
            if (closestObj > 0)
            {
                // Sets a 2000 ms deadline for gaining control; after a timeout the delete is still
                // attempted below.
                int t = API.GetGameTimer() + 2000;
                // Marks the prop as a mission entity before the ownership request and the delete.
                API.SetEntityAsMissionEntity(closestObj, true, true);
                API.NetworkRequestControlOfEntity(closestObj);
                while (!API.NetworkHasControlOfEntity(closestObj))
                {
                    await Delay(0);
                    if (API.GetGameTimer() > t) { Debug.WriteLine("Timed out"); break; }
                }
                if (API.DoesEntityExist(closestObj) && API.IsEntityAnObject(closestObj) && !desynced)
                {
                    API.DeleteEntity(ref closestObj);
                    entities.Replace(co.ToString() + ",", "");
                    
                    meAttached = false;
                    
                }
            }
            else
            {
                // No prop of the player's own was close, so any spawned prop is considered, still
                // within 100 units.
                foreach (Prop item in World.GetAllProps())
                {
                    if (item.Exists() && item.State.Get("spawner") != null)
                    {
                        Vector3 epos = item.Position;
                        float d = API.GetDistanceBetweenCoords(Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, epos.X, epos.Y, epos.Z, true);
                        if (d < closestDist)
                        {
                            closestObj = item.Handle;
                            closestDist = d;
                        }
                    }
                }
                if (closestObj > 0)
                {
                    int t = API.GetGameTimer() + 2000;
                    API.SetEntityAsMissionEntity(closestObj, true, true);
                    API.NetworkRequestControlOfEntity(closestObj);
                    while (!API.NetworkHasControlOfEntity(closestObj))
                    {
                        await Delay(0);
                        if (API.GetGameTimer() > t) { Debug.WriteLine("Timed out"); break; }
                    }
                    if (API.DoesEntityExist(closestObj) && API.IsEntityAnObject(closestObj) && !desynced)
                    {
                        API.DeleteEntity(ref closestObj);
                        meAttached = false;
                    }
                }
                else
                {
                    displayText("Did not find a spawnable object near you to clear.", 255, 0, 0, 255, 4000);
                }
            }
        }

        /// <summary>
        /// Storing the network ID ends the wait in ObjectMoverTick; the rotation is applied to the
        /// local entity resolved from that ID.
        /// </summary>
        private void SpawnedObject(int obj, float x, float y, float z)
        {
            _SpawnedObject = obj;
            int e = API.NetworkGetEntityFromNetworkId(obj);
            API.SetEntityRotation(e, x, y, z, 2, true);
        }
        /// <summary>
        /// Builds a local preview and starts the editor tick. Without a position it spawns 2 units
        /// in front of the player. It is async void, so callers, including the duplicate step, are
        /// not held up while the model loads.
        /// </summary>
        private async void SpawnObject(string model, Vector3? Position, Vector3? Rotation, string SaveGroup = "")
        {
            _SaveGroup = SaveGroup;
            _SpawnedObject = -1;
            // Any existing preview is removed, so only one exists at a time.
            if (prop != -1 && editMode) API.DeleteEntity(ref prop);
            prop = -1;
            Vector3 coords = API.GetOffsetFromEntityInWorldCoords(API.PlayerPedId(), 0, 2f, 0);
            if (Position != null)
            {
                coords = Position.Value;
            }
            ecoords = coords;
            ObjectSpawned = model;
            int modelHash = API.GetHashKey(model);
            // Waits until the model is in memory, because CreateObject needs it loaded.
            await LoadProp(model);
            x = 0.0f;
            y = 0.0f;
            z = 1.0f;
            px = 0.0f;
            py = 0.0f;
            pz = 0.0f;
            if (Rotation != null)
            {
                px = Rotation.Value.X;
                py = Rotation.Value.Y;
                pz = Rotation.Value.Z;
            }
            // Created as non-networked, so only this client sees the preview until it is placed.
            prop = API.CreateObject(modelHash, coords.X, coords.Y, coords.Z, false, true, false);
            // For world placement the preview is dropped to the ground with collision off, and its
            // resulting world coordinates become x, y, z, so the editor then moves it in world
            // space.
            if (entityId == -1)
            {
                API.SetEntityCollision(prop, false, true);
                API.PlaceObjectOnGroundProperly(prop);
                coords = API.GetEntityCoords(prop, true);
                x = coords.X;
                y = coords.Y;
                z = coords.Z;

            }
            else
            {
                // Any target other than "v" here means the player's own ped, so it attaches to the
                // right-hand bone.
                if (attachTarget == "v")
                {
                    API.AttachEntityToEntity(prop, entityId, API.GetEntityBoneIndexByName(entityId, "roof"), x, y, z, px, py, pz, false, false, false, false, 2, true);
                }
                else
                {
                    meAttached = true;
                    // Switches the ped to unarmed before the prop goes onto the right hand.
                    if (API.IsPedArmed(API.GetPlayerPed(-1), 7))
                    {
                        API.SetCurrentPedWeapon(API.GetPlayerPed(-1), (uint)API.GetHashKey("WEAPON_UNARMED"), true);
                    }
                    API.AttachEntityToEntity(prop, entityId, API.GetEntityBoneIndexByName(entityId, "SKEL_R_Hand"), x, y, z, px, py, pz, false, false, false, false, 2, true);
                }
                API.SetEntityCollision(prop, false, false);
            }
            // Starts the per-frame editor, which removes itself on place, cancel or loss of edit
            // mode.
            Tick += ObjectMoverTick;
            editMode = true;
            entities += prop + ",";
        }
        
        /// <summary>
        /// Runs every frame while a preview exists. It reads the modifiers and movement controls
        /// into the step and offset fields, then handles a hard place (201), a soft place (203) or
        /// a cancel (178); if none of these happen it redraws the preview when anything has moved.
        /// </summary>
        private async Task ObjectMoverTick()
        {
            // Waits until a network session has started, checking every 500 ms, before any input
            // is read.
            while (!API.NetworkIsSessionStarted()) { await Delay(500); }
            if (prop != -1 && editMode)
            {
                // An alpha of 200 makes the preview show as see-through.
                API.SetEntityAlpha(prop, 200, 0);
                // Checked in this order, so when both modifiers are held, control 21 (coarse
                // steps) wins.
                if (API.IsControlPressed(0, 21))
                {
                    tol = 0.1f;
                    tolr = 10.0f;
                }
                else if (API.IsControlPressed(0, 19))
                {
                    tol = 0.01f;
                    tolr = 0.1f;
                }
                else
                {
                    tol = 0.01f;
                    tolr = 1.0f;
                }
                // UP / DOWN
                if (API.IsControlPressed(0, 111))
                {
                    // Holding this for 100 frames at the default 0.01 step moves the prop up 1
                    // unit.
                    z = z + tol;
                    changed = true;
                }
                if (API.IsControlPressed(0, 112))
                {
                    z = z - tol;
                    changed = true;
                }
                // Forward / Back
                if (API.IsControlPressed(0, 172))
                {
                    y = y + tol;
                    changed = true;
                }
                if (API.IsControlPressed(0, 173))
                {
                    y = y - tol;
                    changed = true;
                }
                // Left /Right
                if (API.IsControlPressed(0, 174))
                {
                    x = x - tol;
                    changed = true;
                }
                if (API.IsControlPressed(0, 175))
                {
                    x = x + tol;
                    changed = true;
                }
                // Rotate Backwards / Forwards
                if (API.IsControlPressed(0, 117))
                {
                    pz = pz - tolr;
                    changed = true;
                }
                if (API.IsControlPressed(0, 118))
                {
                    pz = pz + tolr;
                    changed = true;
                }
                // Rotate Left / Right
                if (API.IsControlPressed(0, 124))
                {
                    py = py - tolr;
                    changed = true;
                }
                if (API.IsControlPressed(0, 125))
                {
                    py = py + tolr;
                    changed = true;
                }
                // Rotate Left / Right 2
                if (API.IsControlPressed(0, 315))
                {
                    px = px - tolr;
                    changed = true;
                }
                if (API.IsControlPressed(0, 314))
                {
                    px = px + tolr;
                    changed = true;
                }
                if (API.IsControlPressed(0, 207))
                {
                    // Snaps the preview to the ground and copies its world position and rotation
                    // back into the fields, so the next redraw keeps the snapped pose.
                    API.PlaceObjectOnGroundProperly(prop);
                    Vector3 cor = API.GetEntityCoords(prop, false);
                    Vector3 rot = API.GetEntityRotation(prop, 2);
                    px = rot.X;
                    py = rot.Y;
                    pz = rot.Z;
                    x = cor.X;
                    y = cor.Y;
                    z = cor.Z;
                    changed = true;
                }
                // A hard placement sends true to the server and freezes world props. It needs a
                // fresh press and at least 1000 ms since the last placement.
                if (API.IsControlJustPressed(0, 201) && API.GetGameTimer() - LastPlaced > 1000f)
                {
                    // Edit mode is cleared and the handler removed before the server round trip,
                    // so the preview stops reacting to input while the server answers.
                    Tick -= ObjectMoverTick;
                    editMode = false;
                    changed = false;
                    Debug.WriteLine("=================================");
                    Debug.WriteLine("Object Set HARD @ " + x + "," + y + "," + z + "," + px + "," + py + "," + pz);
                    Debug.WriteLine((attachTarget == "v" ? "Vehicle: " : (attachTarget == "me" ? "Person: " : "World: ")) + entityId.ToString());
                    Debug.WriteLine("=================================");
                    LastPlaced = API.GetGameTimer();
                    // Reset so the wait below ends only on a new answer from the server.
                    _SpawnedObject = -1;
                    // The server receives the preview's current world position and rotation, that
                    // it is hard, the attach target, where -1 means the world, and the save group.
                    // It creates the real networked prop and answers through SpawnedObject.
                    TriggerServerEvent("TelleRen-ObjectSpawner:SpawnObject_s", ObjectSpawned, API.GetEntityCoords(prop, false), API.GetEntityRotation(prop, 2), true, entityId, _SaveGroup);
                    while (_SpawnedObject == -1) await Delay(0);
                    // Extra half-second pause, used only in the hard branch, before the network ID
                    // is resolved.
                    await Delay(500);
                    // after we have the netID, find the entity and set it to the State
                    int tmpProp = API.NetworkGetEntityFromNetworkId(_SpawnedObject);
                    // The network ID may not map to a local entity yet, so it is resolved again
                    // every frame until the prop exists.
                    Prop p = new Prop(tmpProp);
                    while (!p.Exists())
                    {
                        tmpProp = API.NetworkGetEntityFromNetworkId(_SpawnedObject);
                        p = new Prop(tmpProp);
                        await Delay(0);
                    }
                    // From here on, _SpawnedObject holds the local handle rather than the network
                    // ID.
                    _SpawnedObject = p.Handle;
                    // Both state values are replicated; "spawner" holds this player's ped handle
                    // as a string, which DeleteClosest and ClearClosest compare against.
                    p.State.Set("spawner_c",true, true);
                    p.State.Set("spawner", Game.PlayerPed.Handle.ToString(), true);
                    int netid = p.NetworkId;
                    // Keeps the prop on every client, lets its ownership move between clients, and
                    // marks its network ID as dynamic.
                    API.SetNetworkIdExistsOnAllMachines(netid, true);
                    API.SetNetworkIdCanMigrate(netid, true);
                    API.NetworkSetNetworkIdDynamic(netid, true);
                    if (_SpawnedObject > -1)
                    {
                        // The networked prop gets collision back, which the preview never had.
                        API.SetEntityCollision(_SpawnedObject, true, true);
                        if (entityId != -1)
                        {
                            if (attachTarget == "v")
                            {
                                // The real prop is attached with the same bone and offsets as the
                                // preview; the flags differ from the soft branch.
                                API.AttachEntityToEntity(_SpawnedObject, entityId, API.GetEntityBoneIndexByName(entityId, "roof"), x, y, z, px, py, pz, true, false, true, false, 2, true);
                            }
                            else
                            {
                                API.AttachEntityToEntity(_SpawnedObject, entityId, API.GetEntityBoneIndexByName(entityId, "SKEL_R_Hand"), x, y, z, px, py, pz, true, false, true, false, 2, true);
                            }
                        }
                        else
                        {
                            // Hard world props are frozen in place.
                            API.FreezeEntityPosition(_SpawnedObject, true);
                        }
                        // Removes the preview; the ref call overwrites prop, and SpawnObject then
                        // creates a new one if duplicate is set.
                        API.DeleteEntity(ref prop);
                        // A world prop placed at (10, 20, 5) leads to a new preview created at
                        // (11, 21, 5), which SpawnObject then drops to the ground there.
                        if (duplicate) SpawnObject(ObjectSpawned, new Vector3(x + 1, y + 1, z), new Vector3(px,py,pz));
                    }
                }
                else if (API.IsControlJustPressed(0, 203) && API.GetGameTimer() - LastPlaced > 1000f)
                {
                    Tick -= ObjectMoverTick;
                    editMode = false;
                    changed = false;
                    Debug.WriteLine("=================================");
                    Debug.WriteLine("Object Set SOFT @ " + x + "," + y + "," + z + "," + px + "," + py + "," + pz);
                    Debug.WriteLine((attachTarget == "v" ? "Vehicle: " : (attachTarget == "me" ? "Person: " : "World: ")) + entityId.ToString());
                    Debug.WriteLine("=================================");
                    LastPlaced = API.GetGameTimer();
                    _SpawnedObject = -1;
                    TriggerServerEvent("TelleRen-ObjectSpawner:SpawnObject_s", ObjectSpawned, API.GetEntityCoords(prop, false), API.GetEntityRotation(prop, 2), false, entityId, _SaveGroup);
                    while (_SpawnedObject == -1) await Delay(0);
                    // after we have the netID, find the entity and set it to the State
                    int tmpProp = API.NetworkGetEntityFromNetworkId(_SpawnedObject);
                    Prop p = new Prop(tmpProp);
                    while (!p.Exists())
                    {
                        tmpProp = API.NetworkGetEntityFromNetworkId(_SpawnedObject);
                        p = new Prop(tmpProp);
                        await Delay(0);
                    }
                    _SpawnedObject = p.Handle;
                    p.State.Set("spawner_c",true, true);
                    p.State.Set("spawner", Game.PlayerPed.Handle.ToString(), true);
                    int netid = p.NetworkId;
                    API.SetNetworkIdExistsOnAllMachines(netid, true);
                    API.SetNetworkIdCanMigrate(netid, true);
                    API.NetworkSetNetworkIdDynamic(netid, true);
                    if (_SpawnedObject > -1)
                    {
                        API.SetEntityCollision(_SpawnedObject, true, true);
                        if (entityId != -1)
                        {
                            if (attachTarget == "v")
                            {
                                API.AttachEntityToEntity(_SpawnedObject, entityId, API.GetEntityBoneIndexByName(entityId, "roof"), x, y, z, px, py, pz, true, true, true, false, 2, false);
                            }
                            else
                            {
                                API.AttachEntityToEntity(_SpawnedObject, entityId, API.GetEntityBoneIndexByName(entityId, "SKEL_R_Hand"), x, y, z, px, py, pz, true, true, true, true, 2, true);
                            }
                        }
                        else
                        {
                            // Soft world props stay unfrozen.
                            API.FreezeEntityPosition(_SpawnedObject, false);
                        }
                        API.DeleteEntity(ref prop);
                        if (duplicate) SpawnObject(ObjectSpawned, new Vector3(x + 1, y + 1, z), new Vector3(px,py,pz));
                    }
                }
                else if (API.IsControlJustPressed(0, 178))
                {
                    // Cancel removes the preview without any server request.
                    API.DeleteEntity(ref prop);
                    prop = -1;
                    editMode = false;
                    changed = false;
                    if (attachTarget == "me")
                    {
                        meAttached = false;
                    }
                    Tick -= ObjectMoverTick;
                }
                else
                {
                    // World previews are moved directly. Attached ones are detached and attached
                    // again, because the bone offsets are applied at attach time.
                    if (changed)
                    {
                        if (entityId == -1)
                        {
                            API.SetEntityCoords(prop, x, y, z, true, false, false, false);
                            API.SetEntityRotation(prop, px, py, pz, 2, false);
                            API.SetEntityCollision(prop, false, false);
                        }
                        else
                        {
                            API.DetachEntity(prop, false, false);
                            if (attachTarget == "v")
                            {
                                API.AttachEntityToEntity(prop, entityId, API.GetEntityBoneIndexByName(entityId, "roof"), x, y, z, px, py, pz, false, false, false, false, 2, true);
                            }
                            else
                            {
                                API.AttachEntityToEntity(prop, entityId, API.GetEntityBoneIndexByName(entityId, "SKEL_R_Hand"), x, y, z, px, py, pz, false, false, false, false, 2, true);
                            }
                            API.SetEntityCollision(prop, false, false);
                        }
                    }
                }
            }
            else
            {
                // Reached once edit mode ends or no preview exists, and stops the per-frame work.
                Tick -= ObjectMoverTick;
            }
        }
        /// <summary>
        /// Requests the animation dictionary and polls every 10 ms, with no time limit, until it is
        /// loaded.
        /// </summary>
        private async Task LoadAnim(string animlib)
        {
            if (!API.HasAnimDictLoaded(animlib))
            {
                API.RequestAnimDict(animlib);
                while (!API.HasAnimDictLoaded(animlib))
                {
                    await BaseScript.Delay(10);
                }
            }
        }
        /// <summary>
        /// Requests the model and polls every 10 ms, with no time limit; a model that never loads
        /// keeps SpawnObject waiting.
        /// </summary>
        private async Task LoadProp(string propName)
        {
            if (!API.HasModelLoaded((uint)API.GetHashKey(propName)))
            {
                API.RequestModel((uint)API.GetHashKey(propName));
                while (!API.HasModelLoaded((uint)API.GetHashKey(propName)))
                {
                    await BaseScript.Delay(10);
                }
            }
        }
        
        /// <summary>
        /// Casts a ray from the player's position to 7 units ahead, ignoring the player's own ped,
        /// and returns the handle of the entity hit or -1.
        /// </summary>
        private int GetNearestVehicle()
        {
            Vector3 coordA = API.GetEntityCoords(API.GetPlayerPed(-1), false);
            Vector3 coordB = API.GetOffsetFromEntityInWorldCoords(API.GetPlayerPed(-1), 0.0f, 7.0f, 0.0f);
            int shapeTest = API.CastRayPointToPoint(coordA.X, coordA.Y, coordA.Z, coordB.X, coordB.Y, coordB.Z, 10, API.GetPlayerPed(-1), 0);
            bool hit = false;
            Vector3 endCoords = new Vector3();
            Vector3 surfaceNormal = new Vector3();
            int entityHit = -1;
            API.GetRaycastResult(shapeTest, ref hit, ref endCoords, ref surfaceNormal, ref entityHit);
            return hit ? entityHit : -1;
        }
        public class TextColor
        {
            public int r { get; set; }
            public int g { get; set; }
            public int b { get; set; }
            public int a { get; set; }
        }
        /// <summary>
        /// A single shared colour object, overwritten by each displayText call and read every frame
        /// by displayTextTick.
        /// </summary>
        TextColor tc = new TextColor();
        /// <summary>
        /// Callers do not await this, so calls can overlap. A new call clears displaying and waits
        /// 100 ms, which lets an older loop see the flag, exit and remove its tick handler before
        /// the new text is hooked up. A null duration becomes 2000 ms, and -1 becomes 9999999 ms.
        /// </summary>
        private async Task displayText(string text, int r, int g, int b, int a, int? duration = 2000) // default duration 2s
        {
            displaying = false;
            await BaseScript.Delay(100);
            int start = API.GetGameTimer(); // current game time
            displaying = true; // flag this loop
            if (!duration.HasValue)
            {
                duration = 2000;
            }
            else if (duration == -1)
            {
                duration = 9999999;
            }

            // Stored in a field because displayTextTick reads it on every frame.
            displayTextText = text;
            tc.r = r;
            tc.g = g;
            tc.b = b;
            tc.a = a;
            Tick += displayTextTick;
            while (API.GetGameTimer() - start < duration && displaying)
            {
                await BaseScript.Delay(0);
            }
            Tick -= displayTextTick;
        }
        private string displayTextText = "";
        //TEXTTICK
        private async Task displayTextTick()
        {
            // Set text properties
            API.SetTextFont(4);
            // Text settings are applied again every frame because the native text state covers
            // only the next draw.
            API.SetTextWrap(0f, 1f);
            API.SetTextScale(1f, 1f);
            API.SetTextJustification(0);
            API.SetTextColour(tc.r, tc.g, tc.b, tc.a);
            API.SetTextOutline();
            // Display text
            API.BeginTextCommandDisplayText("STRING");
            API.AddTextComponentSubstringPlayerName(displayTextText);
            // Normalised screen coordinates: horizontally centred and three quarters of the way
            // down.
            API.EndTextCommandDisplayText(0.5f, 0.75f);
        }
        // LOAD THE SpawnableObjects.json file and store object names / friendlyNames
        private async Task LoadObjects()
        {
            // Any failure is swallowed and leaves objects empty. A missing or empty file leaves
            // json empty, the parser then returns null, and OrderBy throws into this catch.
            try
            {
                string json = "";
                // Reads the file from this resource's own folder; the result is a string or null.
                string data = API.LoadResourceFile("TelleRen-ObjectSpawner", "SpawnableObjects.json");

                if (data != null && data != "")
                {
                    using (StringReader reader = new StringReader(data))
                    {
                        json = reader.ReadToEnd();
                    }
                    
                }

                List<SpawnableObject> items = JsonConvert.DeserializeObject<List<SpawnableObject>>(json); 
                // Sorted by friendlyName so the menu lists items alphabetically.
                objects = items.OrderBy(x => x.friendlyName).ToList();
            }
            catch (Exception)
            {
                
            }
            // Done after the try block, so the menu is registered even when the list failed to
            // load.
            MenuController.MenuAlignment = MenuController.MenuAlignmentOption.Right;
            MenuController.AddMenu(objmenu);
            objmenu.OnItemSelect += (_menu, _item, _index) =>
            {
                // The item's description carries the model name. The spawn uses zero rotation, an
                // empty save group and whatever attach target the last /spawner command set.
                SpawnObject(_item.Description, API.GetOffsetFromEntityInWorldCoords(API.PlayerPedId(), 0, 2f, 0), new Vector3(), "");
                CloseMenu();
            };
            Debug.WriteLine(objects.Count.ToString() + " Spawnable Objects Loaded");
        }

        /// <summary>
        /// For each synced item, prints a debug line and then a JSON-style line with position,
        /// rotation and the model hash. The hash is looked up from the item's network ID, and all
        /// values are written as quoted strings.
        /// </summary>
        private void Export()
        {
            foreach (TelleRen.Models.spawned item in spawnedItems)
            {
                Debug.WriteLine("DEBUG: spawned by: " + item.spawnedBy.ToString() + " object: " + item.spawnedObject.ToString() + " ME: " + Game.Player.ServerId.ToString());
                Debug.WriteLine("{ \"Type\": \"Prop\", \"Position\": { \"X\": \"" + item.position.X + "\", \"Y\": \"" + item.position.Y + "\", \"Z\": \"" + item.position.Z + "\" }, \"Rotation\": { \"X\": \"" + item.rotation.X + "\", \"Y\": \"" + item.rotation.Y + "\", \"Z\": \"" + item.rotation.Z + "\" }, \"Hash\": \"" + API.GetEntityModel(API.NetworkGetEntityFromNetworkId(item.spawnedObject)).ToString() + "\", \"Dynamic\": \"false\", \"Quaternion\": { \"X\": \"0\", \"Y\": \"0\", \"Z\": \"0\", \"W\": \"0\" }, \"Door\": \"false\"}");
            }
        }

        /// <summary>
        /// Sets the flag that blocks starting, the spawner command and deletions; nothing in this
        /// class clears it.
        /// </summary>
        private void Desync()
        {
            desynced = true;
        }
    }
}
