// Stand-in for the game's other namespaces (Fate.Data, Cleverous.VaultInventory, I2.Loc); not the game's code.
using System.Collections.Generic;

namespace Fate.Data
{
    // The plugin imports this namespace but uses none of its types.
    public static class FateDataNamespace
    {
    }
}

namespace Cleverous.VaultInventory
{
    // The plugin imports this namespace but uses none of its types.
    public static class VaultInventoryNamespace
    {
    }
}

namespace I2.Loc
{
    /// <summary>The game's text table: terms like "Items/&lt;name&gt;" to the shown text.</summary>
    public static class LocalizationManager
    {
        internal static readonly Dictionary<string, string> Terms = new Dictionary<string, string>();

        public static string GetTranslation(string Term)
        {
            string text;
            return Term != null && Terms.TryGetValue(Term, out text) ? text : null;
        }
    }
}
