using Rage;

namespace belteMex
{
    // The personas that the callouts give their NPCs for a conversation with them: written to the log.
    public static class ChillNPCAI
    {
        public static void Detail(string context) => Game.LogTrivial("[ChillNPCAI] Detail: " + context);

        public static void Scenario(Ped ped, string role) => Game.LogTrivial("[ChillNPCAI] Scenario (" + ped.Model.Name + "): " + role);

        public static void Mood(Ped ped, string mood) => Game.LogTrivial("[ChillNPCAI] Mood (" + ped.Model.Name + "): " + mood);
    }
}
