/*
 * Server script that creates, records and stores props that players place. The constructor binds
 * network events to handlers. appsync must succeed before the player-spawn start event is sent or
 * CheckPermissions records anything. Spawn and update requests are checked against a cache of
 * permissions for each player. They then create a networked object, wait for it to exist, tag its
 * state bag and write the data to the bd_objectspawner table through WSQL. New spawns are also
 * kept in an in-memory list that is sent to every client as JSON.
 */
using System;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using Config.Reader;
using System.Dynamic;
using System.Collections.Generic;
using System.Globalization;
using TelleRen.Server;
using TelleRen;
using TelleRen.Models;
using Newtonsoft.Json;

namespace MiviTo.Server
{
    public class ServerMain : BaseScript
    {

        public Dictionary<int, Dictionary<string, object>> responseDictionary = new Dictionary<int, Dictionary<string, object>>();

        /// <summary>
        /// Settings are always read from the TelleRen-ObjectSpawner resource, not from whatever
        /// name this resource runs under.
        /// </summary>
        iniconfig config = new iniconfig("TelleRen-ObjectSpawner", "settings.ini");
        /// <summary>
        /// Stays false until appsync gets a matching value, and nothing here sets it back to false.
        /// </summary>
        bool synchronized = false;
        /// <summary>
        /// Kept only in memory, so it is empty after a restart; entries are found and removed by
        /// object network id.
        /// </summary>
        List<spawned> spawnedObjects = new List<spawned>();
        /// <summary>
        /// Keyed by the player's handle string and filled by CheckPermissions; entries are never
        /// removed here.
        /// </summary>
        Dictionary<string, bool> permitted = new Dictionary<string, bool>();
        /// <summary>
        /// Key text for GenUtil.Sync and Desync, built once from a fixed literal through
        /// AlphaNumeric.
        /// </summary>
        string prophash = GenUtil.AlphaNumeric("2ds4bu1s");
        /// <summary>
        /// Holds "none" until appsync succeeds, then holds the Sync output that OnPlayerSpawned
        /// sends to clients.
        /// </summary>
        string prophandle = "none";


        public ServerMain()
        {
            // Handlers whose first parameter is marked [FromSource] receive the player who raised
            // the event; the others take only the sent arguments.
            EventHandlers["TelleRen-ObjectSpawner:appsync"] += new Action<int>(appsync);
            EventHandlers["TelleRen-ObjectSpawner:PlayerSpawned"] += new Action<Player>(OnPlayerSpawned);
            EventHandlers["TelleRen-ObjectSpawner:DesyncProtector"] += new Action<Player, string>(DesyncProtector);
            EventHandlers["TelleRen-ObjectSpawner:Desync"] += new Action(Desync);
            EventHandlers["TelleRen-ObjectSpawner:SaveSpawned"] += new Action<Player,int, int>(SaveSpawned);
            EventHandlers["TelleRen-ObjectSpawner:SpawnObject_s"] += new Action<Player,string, Vector3, Vector3, bool, int, string>(SpawnObject_s);
            EventHandlers["TelleRen-ObjectSpawner:DeleteObject"] += new Action<int>(DeleteObject);
            EventHandlers["TelleRen-ObjectSpawner:UpdateSpawnObject_s"] += new Action<Player, int, string, Vector3, Vector3, bool, string>(UpdateSpawnObject_s);
            EventHandlers["TelleRen-ObjectSpawner:CheckPermissions"] += new Action<Player>(CheckPermissions);
        }

        private void appsync(int r)
        {
            // Negative values are ignored, and nothing changes.
            if (r > -1)
            {
                var a = GenUtil.Sync(r.ToString(), prophash);
                // Both sides are encrypted with the same key and IV, so they are equal exactly
                // when r's text equals the four characters ParseVal takes from DesyncKey. For
                // example, a DesyncKey of "abcd1234xyz" matches r = 1234, while a key shorter than
                // 8 characters gives "" and never matches.
                var b = GenUtil.Sync(GenUtil.ParseVal(config.GetStringValue("settings", "DesyncKey", "1234567890")), prophash);
                if (a == b)
                {
                    synchronized = true;
                    // A later matching call recomputes the same value, because Sync is
                    // deterministic for the same input.
                    prophandle = GenUtil.Sync(r.ToString(), prophash);
                }
            }
        }

        private async void OnPlayerSpawned([FromSource] Player source)
        {
            // Before appsync has succeeded, a spawning player is sent nothing.
            if (synchronized)
            {
                source.TriggerEvent("TelleRen-ObjectSpawner:StartScript", prophandle);
            }
        }

        private void DesyncProtector([FromSource] Player source,string key)
        {
            // Replies to the sender alone with the encrypted four-character slice of the key,
            // whether or not appsync has succeeded.
            var tpc = GenUtil.Sync(GenUtil.ParseVal(key), prophash);
            source.TriggerEvent("TelleRen-ObjectSpawner:DesyncReturn", tpc);
        }

        private async void Desync()
        {
            // Prints the decrypted text of a fixed literal, tells all clients, then stops the
            // current resource, so nothing of this script runs afterwards.
            Debug.WriteLine(GenUtil.Desync("iKhFL7KOh3IpJSsS9MWLJoXTFZQyYGPyNidAX4VqL28/CwtcMgvg0tlJA8Imgycj6T6Y5qvRdujdbubo9/J8rP/yvdqK8NXM", prophash));
            TriggerClientEvent("TelleRen-ObjectSpawner:Desync");
            GenUtil.DesyncFix(API.GetCurrentResourceName());
        }

        private void CheckPermissions([FromSource] Player source)
        {
            // Returning here records nothing and sends no SetPermissions event, so Permitted
            // answers false for everyone.
            if (!synchronized)
                return;

            bool canRun = false;

            try
            {
                // Entries are split on commas without trimming, so "a, b" yields " b", which no
                // ace or role matches.
                var whitelist = config.GetStringValue("settings", "permissions", "").Split(',');

                if (whitelist.Length > 0)
                {
                    //check for ace exceptions
                    if (config.GetBoolValue("settings", "useAcePermissions", true))
                    {
                        // Ace mode applies when useAcePermissions is missing, because the fallback
                        // is true. The first whitelisted ace the player holds grants access.
                        for (int i = 0; i < whitelist.Length; i++)
                        {
                            if (API.IsPlayerAceAllowed(source.Handle, whitelist[i]))
                            {
                                canRun = true;
                                break;
                            }
                        }
                    }
                    else if (config.GetBoolValue("settings", "useBadgerPermissions", true))
                    {
                        // Roles come from the Badger_Discord_API export and are used only when ace
                        // mode is turned off.
                        dynamic payload = Exports["Badger_Discord_API"].GetDiscordRoles(source.Handle);

                        for (int j = 0; j < payload.Count; j++)
                        {
                            for (int i = 0; i < whitelist.Length; i++)
                            {
                                // Each role is compared by exact string against every whitelist
                                // entry. The break ends only the inner loop, but canRun is already
                                // true at that point.
                                if (whitelist[i] == payload[j])
                                {
                                    canRun = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        canRun = true; //if both options are disabled, canRun is true to everyone (not recommended)
                    }
                }
                else
                {
                    canRun = true; //if whitelist length is 0, canRun is true to everyone.
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                canRun = true;
            }

            // The result is cached before the client is told, so Permitted can read it straight
            // after calling this method.
            permitted[source.Handle] = canRun;
            source.TriggerEvent("TelleRen-ObjectSpawner:SetPermissions", canRun);

        }

        // A player without a recorded yes is asked again, so a newly granted ace counts.
        bool Permitted(Player source)
        {
            if (!permitted.TryGetValue(source.Handle, out bool canRun) || !canRun) CheckPermissions(source);
            // Still false if the check returned early before appsync succeeded, because no entry
            // was written.
            return permitted.TryGetValue(source.Handle, out canRun) && canRun;
        }

        /// <summary>
        /// Runs both as a client event and as a direct call from SpawnObject_s with the object's
        /// network id.
        /// </summary>
        private void SaveSpawned([FromSource] Player source, int spawnedObject, int vehicleAttached)
        {
            var a = new spawned();
            a.spawnedObject = spawnedObject;
            // A value of zero or less leaves vehicleAttached at its default of 0.
            if(vehicleAttached > 0)
            {
                a.vehicleAttached = vehicleAttached;
            }
            a.spawnedBy = int.Parse(source.Handle);
            // The network id is resolved to the server entity to capture its position and rotation
            // at this moment.
            a.position = API.GetEntityCoords(API.NetworkGetEntityFromNetworkId(spawnedObject));
            a.rotation = API.GetEntityRotation(API.NetworkGetEntityFromNetworkId(spawnedObject));

            spawnedObjects.Add(a);
            // The whole list, not just the new entry, is serialized and sent to every client on
            // each save.
            TriggerClientEvent("TelleRen-ObjectSpawner:SyncSpawned", JsonConvert.SerializeObject(spawnedObjects));
        }

        private async void SpawnObject_s([FromSource] Player source, string model, Vector3 coords, Vector3 rotation, bool isHard, int objAttachedNet, string SaveGroup = "")
        {
            if (!Permitted(source)) return;
            // The object is networked (the first true) and is placed at the exact coordinates,
            // without an offset.
            int obj = API.CreateObjectNoOffset((uint)API.GetHashKey(model), coords.X, coords.Y, coords.Z, true, false, false);

            // Polls each tick for up to about 2000 ms of game time. On timeout it returns
            // silently, with no record, no database row and no reply.
            int t = API.GetGameTimer() + 2000;
            while (!API.DoesEntityExist(obj)) { if (API.GetGameTimer() > t) return; await BaseScript.Delay(0); }
            // Rotation is set after this delay, again after the save calls, and once more through
            // p.Rotation.
            await Delay(500);
            API.SetEntityRotation(obj, rotation.X, rotation.Y, rotation.Z, 2, true);
            Prop p = new Prop(obj);
            // The large culling radius keeps the networked object sent to players far from it.
            API.SetEntityDistanceCullingRadius(p.Handle, 100000);
            // The third argument replicates these state bag values. "spawner" holds the network id
            // of the requesting player's character, and "spawner_c" starts false.
            p.State.Set("spawner", source.Character.NetworkId, true);
            p.State.Set("spawner_c", false, true);
            // The same network id keys the in-memory record and is sent back to the client.
            int handle = p.NetworkId;
            SaveSpawned(source, handle, objAttachedNet);
            // SaveNewObject is async void and is not awaited, so the reply can go out before the
            // insert finishes, and the new row id is never returned.
            SaveNewObject(source, model, coords, rotation, isHard, SaveGroup);
            API.SetEntityRotation(obj, rotation.X, rotation.Y, rotation.Z, 2, true);
            p.Rotation = rotation;

            source.TriggerEvent("TelleRen-ObjectSpawner:SpawnedObject", handle, rotation.X, rotation.Y, rotation.Z);
        }

        public async void SaveNewObject([FromSource] Player source, string model, Vector3 coords, Vector3 rotation, bool isHard, string group)
        {
            // Index 0 is the player's first identifier, and index 1 is the Discord id or "x".
            var values = GetLicenses(source.Handle);
            string lic = values[0];
            string discord = values[1];
            string q = "INSERT INTO `bd_objectspawner` (`model`, `coords`,  `rotation`, `identifier`, `discord`, `group`, `isHard`) VALUES (@model, @coords, @rotation, @identifier, @discord, @group, @isHard)";
            var parameters = new KeyValue();
            parameters.Add("@model", model);
            // Vectors are stored as invariant "x,y,z" text, so (1.5, -2, 30.25) becomes
            // "1.5,-2,30.25".
            parameters.Add("@coords", string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", coords.X, coords.Y, coords.Z));
            parameters.Add("@rotation", string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", rotation.X, rotation.Y, rotation.Z));
            parameters.Add("@identifier", lic);
            parameters.Add("@discord", discord);
            parameters.Add("@group", group);
            parameters.Add("@isHard", isHard);

            try
            {
                // A failed insert is logged with the query text and swallowed, so callers are
                // never told.
                await WSQL.InsertAsync(q, parameters, null);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Query failed: " + q + Environment.NewLine + ex.Message);
            }
        }

        /// <summary>
        /// Creates a new object and then rewrites the row with this id. It does not call
        /// SaveSpawned, so the object is not added to spawnedObjects.
        /// </summary>
        private async void UpdateSpawnObject_s([FromSource] Player source,int id, string model, Vector3 coords, Vector3 rotation, bool isHard, string SaveGroup = "")
        {
            if (!Permitted(source)) return;
            int obj = API.CreateObjectNoOffset((uint)API.GetHashKey(model), coords.X, coords.Y, coords.Z, true, false, false);

            int t = API.GetGameTimer() + 2000;
            while (!API.DoesEntityExist(obj)) { if (API.GetGameTimer() > t) return; await BaseScript.Delay(0); }
            // Waits 1000 ms here, compared with 500 ms in SpawnObject_s, before rotating.
            await Delay(1000);
            API.SetEntityRotation(obj, rotation.X, rotation.Y, rotation.Z, 2, true);
            Prop p = new Prop(obj);
            Debug.WriteLine($"prop {p.Handle}");
            API.SetEntityDistanceCullingRadius(p.Handle, 100000);
            p.State.Set("spawner", source.Character.NetworkId, true);
            p.State.Set("spawner_c", false, true);
            int handle = p.NetworkId;
            // Not awaited, so the SpawnedObject reply does not wait for the UPDATE.
            UpdateObject(source, id, model, coords, rotation, isHard, SaveGroup);

            source.TriggerEvent("TelleRen-ObjectSpawner:SpawnedObject", handle, rotation.X, rotation.Y, rotation.Z);
        }

        public async void UpdateObject([FromSource] Player source, int id, string model, Vector3 coords, Vector3 rotation, bool isHard, string group)
        {
            var values = GetLicenses(source.Handle);
            string lic = values[0];
            string discord = values[1];
            // Rows are matched by id alone, and a call that matches no row is not reported.
            string q = "UPDATE `bd_objectspawner` set `model`=@model, `coords`=@coords,  `rotation`=@rotation, `group`= @group, `isHard`=@isHard WHERE id=@id";
            var parameters = new KeyValue();
            parameters.Add("@model", model);
            parameters.Add("@coords", string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", coords.X, coords.Y, coords.Z));
            parameters.Add("@rotation", string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", rotation.X, rotation.Y, rotation.Z));
            parameters.Add("@group", group);
            parameters.Add("@isHard", isHard);
            parameters.Add("@id", id);

            try
            {
                await WSQL.ExecuteNonQueryAsync(q, parameters, null);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Query failed: " + q + Environment.NewLine + ex.Message);
            }


        }

        private void DeleteObject(int spawnedObject)
        {
            // Only the first in-memory record with this network id is removed. The list is not
            // re-sent, and neither the entity nor its table row is touched.
            var obj = spawnedObjects.Find(x => x.spawnedObject == spawnedObject);
            if(obj != null)
            {
                spawnedObjects.Remove(obj);
            }
        }

        string[] GetLicenses(string PlayerId)
        {
            //identifier
            string license = API.GetPlayerIdentifier(PlayerId, 0);
            string discord = "";
            //discord
            for (int i = 0; i < API.GetNumPlayerIdentifiers(PlayerId); i++)
            {
                // Every identifier is scanned, so if several contain "discord:" the last one wins,
                // lowercased with the prefix removed.
                var id = API.GetPlayerIdentifier(PlayerId, i);
                if (id.ToLower().Contains("discord:"))
                {
                    discord = id.ToLower().Replace("discord:", "");
                }
            }

            // "x" stands in when the player has no Discord identifier.
            if (discord == "")
                discord = "x";


            // Joining and splitting on a comma turns the two values into an array, with the
            // license at index 0 and Discord at index 1.
            return (license + "," + discord).Split(',');
        }

        string CleanSQL(string sql)
        {
            if (sql == "")
                return sql;
            else
                return sql.Replace("'", "\'").Replace("\"", "\\\"");
        }
    }
}
