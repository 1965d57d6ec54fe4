/*
 * Two plain data holders with public get/set properties and no logic. One records a spawned
 * object's handle, attached vehicle, position and rotation. The other holds a model name with
 * coordinates and rotation, string identifier, discord and group fields, and an isHard flag.
 */
using CitizenFX.Core;
using MenuAPI;
using Newtonsoft.Json;

namespace TelleRen.Models {
	public class spawned
    {
        public int spawnedObject { get; set; }
        public int vehicleAttached { get; set; }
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
