// Stand-in for the FiveM (CitizenFX) natives that the scripts call, client's and server's, over
// the host's one world. No physics, rendering or networking: those natives keep no state here.
using System;
using System.Linq;

namespace CitizenFX.Core.Native
{
    public static class API
    {
        static Host H => Host.Current;
        static WorldEntity E(int handle) => H.Get(handle);
        static readonly string[] PedBones = { "SKEL_ROOT", "SKEL_Head", "SKEL_L_Hand", "SKEL_R_Hand" };
        static readonly string[] VehicleBones = { "chassis", "bodyshell", "roof" };

        // Text: what is drawn goes to the console.
        public static void SetTextFont(int fontType) { }
        /// <summary>
        /// These styling natives do nothing here, so only the text, not its look, reaches the
        /// console.
        /// </summary>
        public static void SetTextWrap(float start, float end) { }
        public static void SetTextScale(float scale, float size) { }
        public static void SetTextJustification(int justifyType) { }
        public static void SetTextColour(int red, int green, int blue, int alpha) { }
        public static void SetTextOutline() { }
        public static void BeginTextCommandDisplayText(string text) => H.Text = "";
        public static void AddTextComponentSubstringPlayerName(string text) => H.Text += text;
        public static void EndTextCommandDisplayText(float x, float y) => H.Draw(H.Text);

        // Entities
        public static int CreateObject(int modelHash, float x, float y, float z, bool isNetwork, bool netMissionEntity, bool dynamic) =>
            H.Create(EntityKind.Object, (uint)modelHash, new Vector3(x, y, z), isNetwork).Handle;
        public static int CreateObjectNoOffset(uint modelHash, float x, float y, float z, bool isNetwork, bool netMissionEntity, bool doorFlag) =>
            H.Create(EntityKind.Object, modelHash, new Vector3(x, y, z), isNetwork).Handle;
        public static void DeleteEntity(ref int entity)
        {
            H.Entities.Remove(E(entity));
            entity = 0;
        }
        public static bool DoesEntityExist(int entity) => E(entity) != null;
        public static bool IsEntityAnObject(int entity) => E(entity)?.Kind == EntityKind.Object;
        public static uint GetEntityModel(int entity) => E(entity)?.Model ?? 0;
        public static Vector3 GetEntityCoords(int entity, bool alive) => E(entity)?.Position ?? new Vector3();
        public static Vector3 GetEntityCoords(int entity) => GetEntityCoords(entity, false);
        public static Vector3 GetEntityRotation(int entity, int rotationOrder) => E(entity)?.Rotation ?? new Vector3();
        public static Vector3 GetEntityRotation(int entity) => GetEntityRotation(entity, 2);
        public static void SetEntityCoords(int entity, float x, float y, float z, bool xAxis, bool yAxis, bool zAxis, bool clearArea)
        {
            var e = E(entity);
            if (e != null) e.Position = new Vector3(x, y, z);
        }
        public static void SetEntityRotation(int entity, float pitch, float roll, float yaw, int rotationOrder, bool p5)
        {
            var e = E(entity);
            if (e != null) e.Rotation = new Vector3(pitch, roll, yaw);
        }
        public static void SetEntityCollision(int entity, bool toggle, bool keepPhysics)
        {
            var e = E(entity);
            if (e != null) e.Collision = toggle;
        }
        public static void FreezeEntityPosition(int entity, bool toggle)
        {
            var e = E(entity);
            if (e != null) e.Frozen = toggle;
        }
        public static void SetEntityAlpha(int entity, int alphaLevel, int skin)
        {
            var e = E(entity);
            if (e != null) e.Alpha = alphaLevel;
        }
        public static void SetEntityAsMissionEntity(int entity, bool p1, bool p2) { }
        public static void SetEntityDistanceCullingRadius(int entity, float radius) { }
        /// <summary>
        /// The bone index is stored but never used: the child sits at the offset from the parent's
        /// origin, and its rotation is kept as given rather than turned with the parent's.
        /// </summary>
        public static void AttachEntityToEntity(int entity1, int entity2, int boneIndex, float xPos, float yPos, float zPos, float xRot, float yRot, float zRot,
            bool p9, bool useSoftPinning, bool collision, bool isPed, int vertexIndex, bool fixedRot)
        {
            WorldEntity child = E(entity1), parent = E(entity2);
            if (child == null || parent == null) return;
            child.AttachedTo = parent;
            child.AttachBone = boneIndex;
            child.AttachOffset = new Vector3(xPos, yPos, zPos);
            child.Rotation = new Vector3(xRot, yRot, zRot);
        }
        public static void DetachEntity(int entity, bool p1, bool collision)
        {
            var e = E(entity);
            if (e?.AttachedTo == null) return;
            e.Position = e.Position;
            e.AttachedTo = null;
        }
        /// <summary>
        /// Returns the name's place in a short fixed list, not the game's bone index; objects and
        /// names not in the list give -1.
        /// </summary>
        public static int GetEntityBoneIndexByName(int entity, string boneName)
        {
            var kind = E(entity)?.Kind;
            return Array.IndexOf(kind == EntityKind.Ped ? PedBones : kind == EntityKind.Vehicle ? VehicleBones : new string[0], boneName);
        }
        /// <summary>
        /// Puts the object at Z = 0 with pitch and roll cleared, instead of finding the ground
        /// below it as the game does.
        /// </summary>
        public static bool PlaceObjectOnGroundProperly(int obj)
        {
            var e = E(obj);
            if (e == null) return false;
            e.Position = new Vector3(e.Position.X, e.Position.Y, 0);
            e.Rotation = new Vector3(0, 0, e.Rotation.Z);
            return true;
        }
        public static Vector3 GetOffsetFromEntityInWorldCoords(int entity, float offsetX, float offsetY, float offsetZ) =>
            E(entity)?.Offset(new Vector3(offsetX, offsetY, offsetZ)) ?? new Vector3();
        public static float GetDistanceBetweenCoords(float x1, float y1, float z1, float x2, float y2, float z2, bool useZ) =>
            (float)Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2) + (useZ ? (z1 - z2) * (z1 - z2) : 0));
        public static int CastRayPointToPoint(float x1, float y1, float z1, float x2, float y2, float z2, int flags, int entity, int p8) =>
            H.Raycast(new Vector3(x1, y1, z1), new Vector3(x2, y2, z2), entity);
        /// <summary>
        /// Always answers 2 at once, as if the ray were done; the surface normal is never written,
        /// and on a hit the end point is the hit entity's position.
        /// </summary>
        public static int GetRaycastResult(int rayHandle, ref bool hit, ref Vector3 endCoords, ref Vector3 surfaceNormal, ref int entityHit)
        {
            var e = H.RayHits[rayHandle];
            hit = e != null;
            if (hit) endCoords = e.Position;
            // As in the game, a miss writes 0 for the entity.
            entityHit = hit ? e.Handle : 0;
            return 2;
        }

        // Network: control is given on request.
        public static int NetworkGetEntityFromNetworkId(int netId) => H.Entities.FirstOrDefault(e => netId != 0 && e.NetworkId == netId)?.Handle ?? 0;
        public static int NetworkGetNetworkIdFromEntity(int entity) => E(entity)?.NetworkId ?? 0;
        public static bool NetworkIsSessionStarted() => H.LocalPlayer != null;
        public static void NetworkRequestControlOfEntity(int entity) => H.Controlled.Add(entity);
        public static bool NetworkHasControlOfEntity(int entity) => H.Controlled.Contains(entity);
        public static void SetNetworkIdExistsOnAllMachines(int netId, bool toggle) { }
        public static void SetNetworkIdCanMigrate(int netId, bool toggle) { }
        public static void NetworkSetNetworkIdDynamic(int netId, bool toggle) { }

        // Models and animations load when requested.
        public static int GetHashKey(string name)
        {
            uint hash = 0;
            foreach (char c in name.ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return (int)hash;
        }
        public static void RequestModel(uint model) => H.Loaded.Add(model);
        public static bool HasModelLoaded(uint model) => H.Loaded.Contains(model);
        public static void RequestAnimDict(string animDict) => H.Loaded.Add(animDict);
        public static bool HasAnimDictLoaded(string animDict) => H.Loaded.Contains(animDict);

        // The local player and controls
        public static int PlayerPedId() => Game.PlayerPed.Handle;
        /// <summary>
        /// Ignores the player id and always gives the local player's ped.
        /// </summary>
        public static int GetPlayerPed(int playerId) => PlayerPedId();
        public static bool IsPedArmed(int ped, int p1) => E(ped).Weapon != (uint)GetHashKey("WEAPON_UNARMED");
        public static void SetCurrentPedWeapon(int ped, uint weaponHash, bool equipNow) => E(ped).Weapon = weaponHash;
        public static bool IsControlPressed(int padIndex, int control) => H.Held.ContainsKey(control);
        public static bool IsControlJustPressed(int padIndex, int control) => H.JustPressed.Contains(control);
        public static int GetGameTimer() => H.GameTime;

        // Resources, commands, convars and players
        public static string LoadResourceFile(string resourceName, string fileName) => H.LoadResourceFile(resourceName, fileName);
        public static string GetCurrentResourceName() => H.ResourceName;
        public static bool StopResource(string resourceName) => H.Stop(resourceName);
        /// <summary>
        /// The restricted flag is ignored, so no ace check guards the command here.
        /// </summary>
        public static void RegisterCommand(string commandName, Delegate handler, bool restricted) => H.Commands[commandName.ToLowerInvariant()] = handler;
        public static string GetConvar(string varName, string defaultValue) => H.Convars.TryGetValue(varName, out var value) ? value : defaultValue;
        public static int GetNumPlayerIdentifiers(string playerSrc) => H.FindPlayer(playerSrc).Identifiers.Count;
        public static string GetPlayerIdentifier(string playerSrc, int identifier) => H.FindPlayer(playerSrc).Identifiers[identifier];
        public static bool IsPlayerAceAllowed(string playerSrc, string aceObject) => H.FindPlayer(playerSrc).Aces.Contains(aceObject);
    }
}
