/*
 * Loads key bindings and the maximum callout distance from an INI file on first use of the class;
 * the bracketed key strings match help texts, and IsInRange checks a scene against the player's
 * position.
 */
using System.Windows.Forms;
using Rage;

namespace belteMex
{
    // The plugin's settings, read once from Plugins/LSPDFR/belteMex.ini under the game's folder (the working folder).
    public static class ChillConfig
    {
        /// <summary>
        /// Must stay above the fields that read it, since static fields initialize in textual
        /// order.
        /// </summary>
        private static readonly InitializationFile Ini = new InitializationFile(@"Plugins/LSPDFR/belteMex.ini");

        public static readonly Keys InteractKey       = Ini.ReadEnum("Keys", "InteractKey", Keys.Y);
        public static readonly Keys EndKey            = Ini.ReadEnum("Keys", "EndKey", Keys.End);
        public static readonly Keys DisputeAcceptKey  = Ini.ReadEnum("Keys", "DisputeAcceptKey", Keys.J);
        public static readonly Keys DisputeDeclineKey = Ini.ReadEnum("Keys", "DisputeDeclineKey", Keys.K);

        // the keys as the help texts show them, e.g. "[Y]"
        public static readonly string IKS = "[" + InteractKey + "]";
        public static readonly string EKS = "[" + EndKey + "]";
        public static readonly string AKS = "[" + DisputeAcceptKey + "]";
        public static readonly string DKS = "[" + DisputeDeclineKey + "]";

        private static readonly float MaxDistance = Ini.ReadSingle("General", "MaxCalloutDistance", 2000f);

        /// <summary>
        /// Inclusive: a scene exactly 2000 units away passes with the default limit.
        /// </summary>
        public static bool IsInRange(Vector3 position)
            => Vector3.Distance(Game.LocalPlayer.Character.Position, position) <= MaxDistance;
    }
}
