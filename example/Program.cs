// The host's part for one callout: plays LSPDFR and the player against the stand-ins in stubs/.
// Usage: Example.exe "<callout name>" [accept|decline]   (the second word answers Parking Dispute's menu)
using System;
using System.Linq;
using System.Windows.Forms;
using belteMex;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

static class Program
{
    const float TimeScale = 0.01f;          // a game second lasts 10 ms
    const int GameMinutes = 15;             // how long the player plays at most
    static int seen;

    // The game runs in its own folder. Mono may read ChillConfig as it compiles a method that uses it,
    // so only Play, called once the folder is set, uses the settings.
    static int Main(string[] args)
    {
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        return Play(args);
    }

    static int Play(string[] args)
    {
        if (args.Length == 0) { Console.WriteLine("usage: Example.exe \"<callout name>\" [accept|decline]"); return 2; }
        Keys menuKey = args.Length > 1 && args[1] == "decline" ? ChillConfig.DisputeDeclineKey : ChillConfig.DisputeAcceptKey;

        GameFiber.TimeScale = TimeScale;
        Ped player = Game.LocalPlayer.Character;
        player.Position = new Vector3(427f, -979f, 30.7f); // Mission Row, Los Santos
        var plugin = new belteMex.Main();
        plugin.Initialize();
        Functions.SetPlayerOnDuty(true);

        if (!Functions.RegisteredCallouts.Contains(args[0]))
        {
            Console.WriteLine("[example] no callout is registered as \"" + args[0] + "\"; registered: " + string.Join(", ", Functions.RegisteredCallouts));
            return 1;
        }
        Callout callout = null;
        for (int offer = 0; offer < 100 && callout == null; offer++) callout = Functions.StartCallout(args[0]);
        if (callout == null) { Console.WriteLine("[example] every scene rolled was out of range"); return 1; }

        var until = DateTime.Now.AddSeconds(GameMinutes * 60 * TimeScale);
        while (!callout.HasEnded && DateTime.Now < until)
        {
            // go where the GPS route points, then to each ped near there that carries a visible blip
            Blip route = World.GetAllBlips().Where(b => b.RouteOrder > 0).OrderBy(b => b.RouteOrder).LastOrDefault();
            Vector3 here = route != null ? route.Position : player.Position;
            Visit(player, here, menuKey);
            foreach (Blip b in World.GetAllBlips().Where(b => b.Entity is Ped && b.Alpha > 0f && Vector3.Distance(b.Position, here) < 200f))
            {
                if (callout.HasEnded) break;
                Vector3 at = b.Position;
                Visit(player, new Vector3(at.X + 1.5f, at.Y, at.Z), menuKey);
            }
        }
        Console.WriteLine(callout.HasEnded ? "[example] the callout has ended" : "[example] " + GameMinutes + " game minutes have passed; the callout goes on");
        plugin.Finally();
        return 0;
    }

    // Stands at the spot holding the interact key, then stays while anyone there is still talking.
    static void Visit(Ped player, Vector3 spot, Keys menuKey)
    {
        player.Position = spot;
        Press(ChillConfig.InteractKey);
        Answer(menuKey);
        int said;
        do
        {
            said = Said();
            GameFiber.Sleep(9000);
            Answer(menuKey);
        } while (Said() > said);
    }

    static int Said() => Game.Lines.Count(l => l.StartsWith("[subtitle]") || l.StartsWith("[notification]"));

    static void Press(Keys key)
    {
        Game.SetKeyDown(key, true);
        GameFiber.Sleep(2000);
        Game.SetKeyDown(key, false);
    }

    // Presses the end key when the callout offers to finish, and the menu key when a menu is shown.
    static void Answer(Keys menuKey)
    {
        string[] lines = Game.Lines;
        while (seen < lines.Length)
        {
            string line = lines[seen++];
            if (line.Contains("to finish the callout")) Press(ChillConfig.EndKey);
            else if (line.Contains(ChillConfig.AKS) && line.Contains(ChillConfig.DKS)) Press(menuKey);
        }
    }
}
