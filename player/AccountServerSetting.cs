// The account service's setting for a run: the game's account requests name two hosts of the service; unless
// DRASARIO_URL_MAP already points them somewhere, the player starts the account server's stand-in on a free loopback
// port and points both hosts at it (the web stand-in's address map), so the account menus reach a server that holds
// no account and show the game's own answer to a refused sign-in.
using System;
using AccountService.StandIn;
using Drasario.GCU3.Network;
using UnityEngine.StandIn;

namespace Drasario.Player
{
    public static class AccountServerSetting
    {
        /// <summary>The second host, named only in the request classes' addresses (e.g. TokenInfoRequest).</summary>
        const string SecondHost = "https://accounts-service.example";

        static AccountServer s_Server;

        public static void Apply()
        {
            if (WebAddressMap.Apply(UrlPaths.DORVOLIA_DOMAIN_NAME) != UrlPaths.DORVOLIA_DOMAIN_NAME)
            {
                Console.WriteLine($"account server: as {WebAddressMap.EnvironmentVariable} sets it");
                return;
            }
            s_Server = AccountServer.Start();
            s_Server.Log = line => Console.WriteLine($"account server: {line}");
            WebAddressMap.Set(UrlPaths.DORVOLIA_DOMAIN_NAME, s_Server.Url);
            WebAddressMap.Set(SecondHost, s_Server.Url);
            Console.WriteLine($"account server: stand-in at {s_Server.Url}, holding no account");
        }
    }
}
