// Stand-in for Badger_Discord_API, the resource that asks Discord for a player's roles (a sign-in
// service): once started, its GetDiscordRoles export answers the roles that the host holds for
// the player. Built into the CitizenFX stand-in's assembly.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CitizenFX.Core
{
    public static class BadgerDiscordApi
    {
        public static void Start(Host host) => host.AddExport("Badger_Discord_API", "GetDiscordRoles",
            new Func<object, List<object>>(player => host.FindPlayer(player.ToString()).DiscordRoles.Cast<object>().ToList()));
    }
}
