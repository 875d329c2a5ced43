using HarmonyLib;
using BepInEx.Logging;

namespace DSPRecipeSlots
{
    internal static class NeedsUtil
    {
        public static bool Contains(int[] needs, int item)
        {
            // A null array contains nothing; IndexOf then returns -1.
            if (needs == null) return false;
            for (int i = 0; i < needs.Length; i++) if (needs[i] == item) return true;
            return false;
        }

        public static int IndexOf(int[] needs, int item)
        {
            if (needs == null) return -1;
            for (int i = 0; i < needs.Length; i++) if (needs[i] == item) return i;
            return -1;
        }

        // Moves p items out of a stock of n carrying m inc points and returns
        // the inc points that go with them.
        public static int SplitInc(ref int n, ref int m, int p)
        {
            // An empty stock returns 0 and leaves n and m unchanged.
            if (n == 0) return 0;
            int share = m / n; int rest = m - share * n;
            n = n - p; rest -= n;
            share = rest > 0 ? share * p + rest : share * p;
            m = m - share;
            return share;
        }

        internal static bool Enabled()
        {
            // A missing or unreadable setting counts as enabled.
            try { return Plugin.EnableNeedsLoop == null || Plugin.EnableNeedsLoop.Value; } catch { return true; }
        }
    }
}
