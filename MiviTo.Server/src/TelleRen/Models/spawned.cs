/*
 * Plain data shapes for spawned props. spawned is the record the server keeps in memory and sends
 * to clients as JSON. objectSpawner carries the same fields as the bd_objectspawner table columns,
 * plus id.
 */
using CitizenFX.Core;

namespace TelleRen.Models
{
    public class spawned
    {
        /// <summary>
        /// Network id of the prop; DeleteObject matches records on this value.
        /// </summary>
        public int spawnedObject { get; set; }
        /// <summary>
        /// 0 when the prop was not attached to a vehicle.
        /// </summary>
        public int vehicleAttached { get; set; }
        /// <summary>
        /// Server id of the player who spawned the prop, parsed from the player's handle.
        /// </summary>
        public int spawnedBy { get; set; }
        public Vector3 position { get; set; }
        public Vector3 rotation { get; set; }
    }

    public class objectSpawner
    {
        public int id { get; set; }
        public string model { get; set; }
        public Vector3 coords { get; set; }
        public Vector3 rotation { get; set; }
        public string identifier { get; set; }
        public string discord { get; set; }
        public string group { get; set; }
        public bool isHard { get; set; }
    }
}
