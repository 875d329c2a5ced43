/*
 * Lets recipes with more than six ingredients run. It does this through Harmony patches that keep
 * an assembler's needs list filled with every missing ingredient, route inserts of any listed
 * ingredient into the matching served slot, and make the belt, storage, station and factory pick
 * paths match needs arrays longer than six. Awake binds config, applies every patch unless
 * EnablePatches is false, and then starts DevChannel. Update ticks DevChannel each frame. The
 * pick-side prefixes hand control back to the original method when needs is null, has six or fewer
 * entries, when NeedsUtil.Enabled() is false, or when they throw. The insert prefixes take over
 * only for recipes with more than six requires, for labs in research mode, and for a few invalid
 * targets.
 */
using System;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DSPRecipeSlots
{
    // =====================================================================
    // DSP-RecipeSlots 1.2.0
    //   EnablePatches 总闸 + 诊断
    //   配方 >6 种消耗：needs 按配方全长填充 + 投料/取料侧同步放行
    // =====================================================================
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "quaravan.dsp.recipeslots";
        public const string NAME = "DSP-RecipeSlots";
        public const string VERSION = "1.2.0";

        /// <summary>
        /// Set in Awake; holds the one plugin instance for other code.
        /// </summary>
        public static Plugin Instance;
        public static ManualLogSource Log;
        public static Harmony Harmony;

        // ---- config
        public static ConfigEntry<bool> Verbose;
        public static ConfigEntry<string> LabExtraMatrixIds;
        // 核开关：false 时只保留 Awake 骨架 + DevChannel，用于区分「是不是本插件的补丁导致问题」
        public static ConfigEntry<bool> EnablePatches;
        public static ConfigEntry<bool> EnableNeedsLoop;

        void Awake()
        {
            Instance = this;
            Log = Logger;

            // Entries are bound before PatchAll so that patched methods reading
            // Plugin.Verbose.Value never see a null entry. Bind returns the default until the user
            // edits the config file.
            EnablePatches = Config.Bind("Core", "EnablePatches", true,
                "启用全部玩法补丁。false 时只保留调试通道，用于排查兼容性问题（区分「是不是本插件导致」）。");
            EnableNeedsLoop = Config.Bind("Core", "EnableNeedsLoop", true,
                "M2：needs 按配方长度全长填充并把取料匹配改为循环（去掉轮转占空比损失）。关闭则回退到 6 格轮转。");
            Verbose = Config.Bind("Debug", "Verbose", false, "打印补丁命中诊断日志。");
            LabExtraMatrixIds = Config.Bind("Lab", "ExtraMatrixIds", "", "额外矩阵物品 ID（逗号分隔，必须紧接 6006 连续，如 6007）。用于研究站/科技 >6 种消耗；留空=不扩展。");

            // The Harmony id is the plugin GUID, so all patches from PatchAll are grouped under
            // that id.
            Harmony = new Harmony(GUID);
            Log.LogInfo("[boot] awake, EnablePatches=" + EnablePatches.Value + " EnableNeedsLoop=" + EnableNeedsLoop.Value);
            if (EnablePatches.Value)
            {
                // A failed PatchAll is logged and not rethrown, so DevChannel.Init below still
                // runs and the plugin stays loaded.
                try
                {
                    Harmony.PatchAll();
                    Log.LogInfo("[boot] PatchAll ok, patched=" + Harmony.GetPatchedMethods().Count());
                }
                catch (Exception e)
                {
                    Log.LogError("[boot] PatchAll FAILED: " + e);
                }
            }
            else
            {
                Log.LogWarning("Core.EnablePatches=false，全部玩法补丁已跳过（仅调试通道可用）");
            }

            // Runs whether or not patches were applied, so the debug channel stays available when
            // EnablePatches is false.
            DevChannel.Init(Config);

            // 后台不暂停游戏
            Application.runInBackground = true;

            Log.LogInfo(NAME + " " + VERSION + " loaded (gameTick hooks armed)");
        }

        void Update()
        {
            // Called by Unity once per frame after Awake.
            DevChannel.Tick();
        }
    }

    /// <summary>
    /// Holds the assembler needs postfix, the two InsertInto prefixes and the HandleLab helper they
    /// share.
    /// </summary>
    internal static class Patches
    {
        [HarmonyPatch(typeof(PowerSystem), "GameTick", typeof(long), typeof(bool), typeof(bool), typeof(int))]
        static string Join(int[] a)
        {
            if (a == null) return "null";
            var sb = new StringBuilder();
            sb.Append('[');
            for (int i = 0; i < a.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(a[i]);
            }
            sb.Append(']');
            return sb.ToString();
        }

        // UpdateNeeds：配方 >6 种消耗时按 requires 全长重填 needs；needs 不够长时以 gameTick 轮转起点。
        [HarmonyPatch(typeof(AssemblerComponent), "UpdateNeeds")]
        internal static class AssemblerUpdateNeedsPatch
        {
            /// <summary>
            /// Counts postfix runs while Verbose is on, so only one in every 120 runs is logged.
            /// </summary>
            static long _hit;
            /// <summary>
            /// Runs after the game's UpdateNeeds and rewrites needs only when the recipe has more
            /// than six requires. Recipes with six or fewer keep whatever the original wrote.
            /// </summary>
            static void Postfix(ref AssemblerComponent __instance)
            {
                var data = __instance.recipeExecuteData;
                if (data == null) return;
                var req = data.requires;
                var needs = __instance.needs;
                var served = __instance.served;
                var reqC = data.requireCounts;
                if (req == null || needs == null || served == null || reqC == null) return;
                int nreq = req.Length;
                if (nreq <= 6) return;
                // Sets how many batches of each ingredient may be buffered, with integer division
                // and a floor of 2. For example, speedOverride 0 gives 0 + 1 = 1, which is raised
                // to 2. A slot is then wanted while served < requireCount × multiplier; with
                // requireCount 3 and multiplier 2, that means while served is below 6.
                int multiplier = __instance.speedOverride * 180 / data.timeSpend + 1;
                if (multiplier < 2) multiplier = 2;
                int cap = needs.Length;
                if (cap <= 0) return;
                int idx = 0;
                // When needs can hold every ingredient, each one still below its threshold is
                // listed in recipe order, with no rotation.
                if (cap >= nreq)
                {
                    for (int r = 0; r < nreq && idx < cap; r++)
                    {
                        if (r < served.Length && r < reqC.Length && served[r] < reqC[r] * multiplier)
                            needs[idx++] = req[r];
                    }
                }
                else
                {
                    // When needs is shorter than requires, the scan starts at gameTick mod nreq,
                    // so every ingredient gets a turn across ticks. For example, nreq 8, cap 6 and
                    // gameTick 13 give shift 5, and the scan order is 5,6,7,0,1,2,3,4 until six
                    // slots are filled. The shift < 0 branch keeps the index in range if gameTick
                    // were negative.
                    int shift = (int)(GameMain.gameTick % nreq);
                    if (shift < 0) shift += nreq;
                    for (int w = 0; w < nreq && idx < cap; w++)
                    {
                        int sreq = w + shift;
                        if (sreq >= nreq) sreq -= nreq;
                        if (sreq < served.Length && sreq < reqC.Length && served[sreq] < reqC[sreq] * multiplier)
                            needs[idx++] = req[sreq];
                    }
                }
                while (idx < cap) needs[idx++] = 0;

                if (Plugin.Verbose.Value)
                {
                    if (_hit++ % 120 == 0)
                        Plugin.Log.LogInfo("[needs] recipe=" + __instance.recipeId + " reqLen=" + nreq + " needs=" + Join(needs) + " served=" + Join(served));
                }
            }
        }

        // ---------- 投料 InsertInto 扩展（研究站 / 消耗>6） ----------

        // 入口1: int entityId
        [HarmonyPatch(typeof(PlanetFactory), "InsertInto", new[] { typeof(int), typeof(int), typeof(int), typeof(byte), typeof(byte), typeof(byte) }, new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out })]
        internal static class InsertIntoIntPatch
        {
            // Prefix for InsertInto by entity id. Returning true lets the original run; returning
            // false skips it, and __result becomes the count accepted.
            static bool Prefix(PlanetFactory __instance, int entityId, int itemId, byte itemCount, byte itemInc, out byte remainInc, ref int __result)
            {
                // The out parameter must be set on every path. Passing paths leave the incoming
                // inc untouched.
                remainInc = itemInc;
                // Ids outside the entity pool are left to the original.
                if (entityId <= 0 || entityId >= __instance.entityPool.Length) return true;
                // 传送带实体不拦
                if (__instance.entityPool[entityId].beltId > 0) return true;
                int aid = __instance.entityPool[entityId].assemblerId;
                if (aid > 0)
                {
                    ref AssemblerComponent ac = ref __instance.factorySystem.assemblerPool[aid];
                    // An assembler with no recipe accepts nothing. The prefix answers 0 itself
                    // instead of running the original.
                    if (ac.recipeExecuteData == null) { __result = 0; return false; }
                    int[] req = ac.recipeExecuteData.requires;
                    // Recipes with six or fewer requires go through the original insert logic.
                    if (req == null || req.Length <= 6) return true;
                    // This is the same per-entity mutex the PickFrom prefixes lock, so served and
                    // produced are not changed at the same time.
                    lock (__instance.entityMutexs[entityId])
                    {
                        // The first requires slot holding this item takes the whole count and all
                        // its inc, and the item is reported fully accepted. Served is not capped
                        // here, so the needs postfix is what limits further deliveries.
                        for (int j = 0; j < req.Length; j++)
                        {
                            if (req[j] == itemId)
                            {
                                ac.served[j] += itemCount;
                                ac.incServed[j] += itemInc;
                                remainInc = 0;
                                __result = itemCount;
                                if (Plugin.Verbose.Value)
                                    Plugin.Log.LogInfo("[insert-int] eid=" + entityId + " item=" + itemId + " slot=" + j + " served=" + ac.served[j]);
                                return false;
                            }
                        }
                    }
                    // An item that is not in the recipe is refused with 0, and the original is not
                    // consulted.
                    __result = 0;
                    return false;
                }
                // Labs go to HandleLab. Any other kind of entity goes to the original.
                int labid = __instance.entityPool[entityId].labId;
                if (labid > 0) return HandleLab(__instance, entityId, labid, itemId, itemCount, itemInc, out remainInc, ref __result);
                return true;
            }
        }

        // 入口2: uint ioTargetTypedId
        [HarmonyPatch(typeof(PlanetFactory), "InsertInto", new[] { typeof(uint), typeof(int), typeof(int), typeof(byte), typeof(byte), typeof(byte) }, new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out })]
        internal static class InsertIntoUIntPatch
        {
            // A typed target id carries a type tag in its top 8 bits and a pool index in the low
            // 24 bits. These constants are compared against the masked top byte.
            const uint AssemblerTag = 2u << 24;
            const uint LabTag = 7u << 24;
            static bool Prefix(PlanetFactory __instance, uint ioTargetTypedId, int itemId, byte itemCount, byte itemInc, out byte remainInc, ref int __result)
            {
                remainInc = itemInc;
                // For example, 0x0200000F has tag 2 << 24 and index 15, so it addresses
                // assemblerPool[15].
                uint tag = ioTargetTypedId & 0xFF000000;
                if (tag == LabTag)
                {
                    int labId = (int)(ioTargetTypedId & 0x00FFFFFFu);
                    var labPool = __instance.factorySystem != null ? __instance.factorySystem.labPool : null;
                    // A lab tag with a missing pool or an out-of-range index is refused with 0
                    // instead of passed on.
                    if (labPool == null || labId <= 0 || labId >= labPool.Length) { __result = 0; return false; }
                    return HandleLab(__instance, labPool[labId].entityId, labId, itemId, itemCount, itemInc, out remainInc, ref __result);
                }
                // Targets other than assemblers and labs go to the original.
                if (tag != AssemblerTag) return true;

                int aid = (int)(ioTargetTypedId & 0x00FFFFFFu);
                var pool = __instance.factorySystem != null ? __instance.factorySystem.assemblerPool : null;
                if (pool == null || aid <= 0 || aid >= pool.Length) { __result = 0; return false; }
                ref AssemblerComponent ac = ref pool[aid];
                // A non-positive id marks an empty pool slot, which accepts nothing.
                if (ac.id <= 0) { __result = 0; return false; }
                if (ac.recipeExecuteData == null) { __result = 0; return false; }
                int[] req = ac.recipeExecuteData.requires;
                if (req == null || req.Length <= 6) return true;

                int entityId = ac.entityId;
                // Without a valid entity mutex index, the insert falls back to the original.
                if (entityId <= 0 || entityId >= __instance.entityMutexs.Length) return true;
                lock (__instance.entityMutexs[entityId])
                {
                    for (int j = 0; j < req.Length; j++)
                    {
                        if (req[j] == itemId)
                        {
                            ac.served[j] += itemCount;
                            ac.incServed[j] += itemInc;
                            remainInc = 0;
                            __result = itemCount;
                            if (Plugin.Verbose.Value)
                                Plugin.Log.LogInfo("[insert-uint] assembler=" + aid + " item=" + itemId + " slot=" + j + " served=" + ac.served[j]);
                            return false;
                        }
                    }
                }
                // Same outcome as the entity-id path: an item not in the recipe is refused with 0.
                __result = 0;
                return false;
            }
        }

        // 研究站容器接管（research 矩阵 / science>6 共用）
        static bool HandleLab(PlanetFactory factory, int entityId, int labId, int itemId, byte itemCount, byte itemInc, out byte remainInc, ref int __result)
        {
            // Shared by both InsertInto prefixes. It returns true only for a production lab whose
            // recipe has six or fewer requires or no recipe; every other case is answered here.
            remainInc = itemInc;
            var labs = factory.factorySystem != null ? factory.factorySystem.labPool : null;
            // A missing lab pool or an out-of-range labId is refused with 0.
            if (labs == null || labId >= labs.Length) { __result = 0; return false; }
            ref LabComponent lab = ref labs[labId];
            if (lab.id <= 0) { __result = 0; return false; }

            lock (factory.entityMutexs[entityId])
            {
                // In research mode, the item's position in LabComponent.matrixIds picks the
                // matrixServed slot. Each item adds 3600, so inserting 2 items adds 7200 to that
                // slot.
                if (lab.researchMode)
                {
                    int mat = Array.IndexOf(LabComponent.matrixIds, itemId);
                    if (mat >= 0 && lab.matrixServed != null && mat < lab.matrixServed.Length)
                    {
                        lab.matrixServed[mat] += 3600 * itemCount;
                        lab.matrixIncServed[mat] += 3600 * itemInc;
                        remainInc = 0;
                        __result = itemCount;
                        return false;
                    }
                    // In research mode, an item that is not a matrix id, or has no matrixServed
                    // slot, is refused with 0.
                    __result = 0;
                    return false;
                }

                var data = lab.recipeExecuteData;
                int[] req = data != null ? data.requires : null;
                // For a production recipe with more than six requires, the first matching slot
                // takes the whole delivery. The loop stops at served.Length, so a shorter served
                // array cannot be indexed past its end.
                if (req != null && req.Length > 6 && lab.served != null)
                {
                    for (int j = 0; j < req.Length && j < lab.served.Length; j++)
                    {
                        if (req[j] == itemId)
                        {
                            lab.served[j] += itemCount;
                            lab.incServed[j] += itemInc;
                            remainInc = 0;
                            __result = itemCount;
                            return false;
                        }
                    }
                    // An ingredient that is not in the long recipe is refused with 0.
                    __result = 0;
                    return false;
                }
            }
            // A production recipe with six or fewer requires, or no recipe, falls through to the
            // original insert, outside the lock.
            return true;
        }
    }

    // ---------- 传送带取料 CargoPath.TryPickItem 扩展（needs>6 时按全长 needs 匹配） ----------
    [HarmonyPatch(typeof(CargoPath), "TryPickItem", new[] { typeof(int), typeof(int), typeof(int), typeof(int[]), typeof(byte), typeof(byte) }, new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Out })]
    internal static class CargoPathTryPickItemPatch
    {
        // Scans the belt buffer window from index to index + length, clamped to the buffer length.
        // Only the first cargo found is considered: it is taken if it passes filter and appears in
        // needs, and otherwise 0 is returned at once.
        static bool Prefix(CargoPath __instance, int index, int length, int filter, int[] needs, out byte stack, out byte inc, ref int __result)
        {
            // Out values are set before any early return. When nothing is taken, stack stays 1 and
            // inc stays 0.
            stack = 1; inc = 0;
            if (needs == null || needs.Length <= 6 || !NeedsUtil.Enabled()) return true;
            try
            {
                byte[] buffer = __instance.buffer;
                CargoContainer container = __instance.cargoContainer;
                lock (buffer)
                {
                    int bufLen = CargoPathFields.BufLen(__instance);
                    // Clamps the start so the window is read only inside the buffer.
                    if (index < 0) index = 0;
                    else if (index >= bufLen) index = bufLen - 1;
                    int end = index + length;
                    if (end > bufLen) end = bufLen;
                    for (int i = index; i < end; i++)
                    {
                        // Bytes below 246 are not part of a cargo header. A byte from 246 to 250
                        // sits inside one, and adding 250 minus it moves i to the 250 marker; for
                        // example, 247 moves i forward by 3.
                        if (buffer[i] < 246) continue;
                        i += 250 - buffer[i];
                        int cargoId = CargoIdAt(buffer, i);
                        int item = container.cargoPool[cargoId].item;
                        stack = container.cargoPool[cargoId].stack;
                        inc = container.cargoPool[cargoId].inc;
                        if ((filter == 0 || item == filter) && NeedsUtil.Contains(needs, item))
                        {
                            // Clears the 10 bytes from i - 4 to i + 5, which covers the header run
                            // before the marker, the marker itself and the id bytes after it.
                            Array.Clear(buffer, i - 4, 10);
                            int upd = i + 5 + 1;
                            // The path's update length is raised to at least just past the cleared
                            // cargo, so that region gets processed again.
                            if (CargoPathFields.UpdLen(__instance) < upd) CargoPathFields.UpdLen(__instance) = upd;
                            container.RemoveCargo(cargoId);
                            __result = item;
                            return false;
                        }
                        // The first cargo met in the window decides the outcome. A non-matching
                        // cargo ends the scan, and cargo behind it is not tried.
                        __result = 0;
                        return false;
                    }
                }
                __result = 0;
                return false;
            }
            catch (Exception e)
            {
                // On an exception the original method runs. The out values set above are then
                // overwritten by the original.
                Plugin.Log.LogError("[m2] CargoPath.TryPickItem: " + e);
                return true;
            }
        }

        // 货物头 250 后 4 字节为 cargoId（各字节 -1，百进制）
        internal static int CargoIdAt(byte[] buffer, int pos)
        {
            // Reads the four bytes after the 250 marker, each minus 1, as base-100 digits with the
            // lowest digit first. For example, bytes 2,4,1,1 give 1 + 3 × 100 = 301.
            return buffer[pos + 1] - 1 + (buffer[pos + 2] - 1) * 100 + (buffer[pos + 3] - 1) * 10000 + (buffer[pos + 4] - 1) * 1000000;
        }
    }

    [HarmonyPatch(typeof(CargoPath), "TryPickItemAtRear")]
    internal static class CargoPathTryPickItemAtRearPatch
    {
        /// <summary>
        /// Looks only at the cargo whose marker sits 6 bytes before the end of the buffer, which is
        /// the rearmost cargo. On a match, needIdx is set to the item's position in needs.
        /// </summary>
        static bool Prefix(CargoPath __instance, int[] needs, out int needIdx, out byte stack, out byte inc, ref int __result)
        {
            needIdx = -1; stack = 1; inc = 0;
            if (needs == null || needs.Length <= 6 || !NeedsUtil.Enabled()) return true;
            try
            {
                byte[] buffer = __instance.buffer;
                CargoContainer container = __instance.cargoContainer;
                lock (buffer)
                {
                    int pos = CargoPathFields.BufLen(__instance) - 5 - 1;
                    // When the rear position holds no cargo marker, nothing is taken and 0 is
                    // returned.
                    if (pos >= 0 && pos < buffer.Length && buffer[pos] == 250)
                    {
                        int cargoId = CargoPathTryPickItemPatch.CargoIdAt(buffer, pos);
                        int item = container.cargoPool[cargoId].item;
                        stack = container.cargoPool[cargoId].stack;
                        inc = container.cargoPool[cargoId].inc;
                        int slot = NeedsUtil.IndexOf(needs, item);
                        if (slot >= 0)
                        {
                            Array.Clear(buffer, pos - 4, 10);
                            int upd = pos + 5 + 1;
                            if (CargoPathFields.UpdLen(__instance) < upd) CargoPathFields.UpdLen(__instance) = upd;
                            container.RemoveCargo(cargoId);
                            needIdx = slot;
                            __result = item;
                            return false;
                        }
                    }
                }
                // Reached when there is no rear cargo or the item is not in needs; needIdx stays
                // -1.
                __result = 0;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[m2] CargoPath.TryPickItemAtRear: " + e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(CargoPath), "CanPickItemFromRear")]
    internal static class CargoPathCanPickItemFromRearPatch
    {
        /// <summary>
        /// Performs the same rear-cargo test as TryPickItemAtRear but only answers yes or no,
        /// without removing anything and without taking the buffer lock. An item id of 0 never
        /// counts as needed.
        /// </summary>
        static bool Prefix(CargoPath __instance, int[] needs, ref bool __result)
        {
            if (needs == null || needs.Length <= 6 || !NeedsUtil.Enabled()) return true;
            try
            {
                byte[] buffer = __instance.buffer;
                CargoContainer container = __instance.cargoContainer;
                int pos = CargoPathFields.BufLen(__instance) - 5 - 1;
                if (pos >= 0 && pos < buffer.Length && buffer[pos] == 250)
                {
                    int cargoId = CargoPathTryPickItemPatch.CargoIdAt(buffer, pos);
                    int item = container.cargoPool[cargoId].item;
                    if (item != 0 && NeedsUtil.Contains(needs, item)) { __result = true; return false; }
                }
                __result = false;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[m2] CanPickItemFromRear: " + e);
                return true;
            }
        }
    }

    // ---------- 储物取料 StorageComponent.TakeTailItems 扩展 ----------
    // 扩展：needs>6 时从尾部扫描各格，按全长 needs 匹配。
    [HarmonyPatch(typeof(StorageComponent), "TakeTailItems", new[] { typeof(int), typeof(int), typeof(int[]), typeof(int), typeof(bool) }, new[] { ArgumentType.Ref, ArgumentType.Ref, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Normal })]
    internal static class StorageTakeTailItemsPatch
    {
        // Walks the storage grids from the last usable one back to the first, taking up to count
        // items of one kind that appear in needs. An incoming itemId of 0 means any kind, and the
        // first needed kind found fixes it for the remaining grids.
        static bool Prefix(StorageComponent __instance, ref int itemId, ref int count, int[] needs, out int inc, bool useBan, ref bool __result)
        {
            inc = 0;
            if (needs == null || needs.Length <= 6 || !NeedsUtil.Enabled()) return true; // 原版
            try
            {
                // A request for zero items takes nothing and reports false.
                if (count == 0) { itemId = 0; count = 0; __result = false; return false; }
                // The return value: true once any non-empty grid passes the item-id check, even if
                // that item is not in needs and nothing is taken.
                bool helped = false;
                int has = count;
                count = 0;
                var grids = __instance.grids;
                // With useBan, the last bans grids are skipped; for example, size 30 and bans 5
                // make grid 24 the first one scanned.
                int endIdx = useBan ? (__instance.size - __instance.bans - 1) : (__instance.size - 1);
                if (endIdx >= grids.Length) endIdx = grids.Length - 1;
                for (int i = endIdx; i >= 0; i--)
                {
                    if (grids[i].itemId == 0 || grids[i].count == 0) continue;
                    if (itemId != 0 && grids[i].itemId != itemId) continue;
                    helped = true;
                    if (!NeedsUtil.Contains(needs, grids[i].itemId)) continue;
                    itemId = grids[i].itemId;
                    // A grid holding more than is still wanted gives up exactly has items.
                    // SplitInc is handed that grid's count and inc by reference and returns the
                    // inc taken with them, and the scan stops.
                    if (grids[i].count > has)
                    {
                        inc += NeedsUtil.SplitInc(ref grids[i].count, ref grids[i].inc, has);
                        count += has;
                        has = 0;
                        break;
                    }
                    inc += grids[i].inc;
                    count += grids[i].count;
                    has -= grids[i].count;
                    // An emptied grid reverts to its filter item. When there is no filter,
                    // stackSize is cleared as well, so the slot holds any item again.
                    grids[i].itemId = grids[i].filter;
                    grids[i].count = 0;
                    grids[i].inc = 0;
                    if (grids[i].filter == 0) grids[i].stackSize = 0;
                }
                // When nothing was taken, itemId is zeroed too. Otherwise the storage's full-item
                // marker is reset and listeners are notified of the change.
                if (count == 0) { itemId = 0; count = 0; }
                else { __instance.lastFullItem = -1; __instance.NotifyStorageChange(); }
                __result = helped;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[m2] TakeTailItems: " + e);
                return true;
            }
        }
    }

    // ---------- 物流站取料 StationComponent.TakeItem 扩展 ----------
    // 扩展：needs>6 时扫描 storage 各格。
    [HarmonyPatch(typeof(StationComponent), "TakeItem", new[] { typeof(int), typeof(int), typeof(int[]), typeof(int) }, new[] { ArgumentType.Ref, ArgumentType.Ref, ArgumentType.Normal, ArgumentType.Out })]
    internal static class StationTakeItemPatch
    {
        // The requested item must be positive, the count positive, and the item listed in _needs;
        // otherwise all three outputs are zeroed and the original is skipped.
        static bool Prefix(StationComponent __instance, ref int _itemId, ref int _count, int[] _needs, out int _inc)
        {
            _inc = 0;
            if (_needs == null || _needs.Length <= 6 || !NeedsUtil.Enabled()) return true; // 原版
            try
            {
                if ((_itemId <= 0 || _count <= 0) || !NeedsUtil.Contains(_needs, _itemId)) { _itemId = 0; _count = 0; _inc = 0; return false; }
                var storage = __instance.storage;
                if (storage != null)
                {
                    lock (storage)
                    {
                        // The first storage slot holding the item supplies the request, with the
                        // count clamped to its stock; asking for 10 from a slot holding 4 yields
                        // 4. SplitInc gets the slot's count and inc by reference, and its return
                        // becomes _inc.
                        for (int i = 0; i < storage.Length; i++)
                        {
                            if (storage[i].itemId != _itemId || storage[i].count <= 0) continue;
                            _count = (_count < storage[i].count) ? _count : storage[i].count;
                            _itemId = storage[i].itemId;
                            _inc = NeedsUtil.SplitInc(ref storage[i].count, ref storage[i].inc, _count);
                            return false;
                        }
                    }
                }
                // No slot held the item, so nothing is taken.
                _itemId = 0; _count = 0; _inc = 0;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[m2] StationComponent.TakeItem: " + e);
                return true;
            }
        }
    }

    // ---------- PlanetFactory.PickFrom(int) / PickFrom(uint) 扩展（needs>6 时从产物中按全长 needs 匹配） ----------
    // 注：分拣器从传送带取货走的是 CargoPath.TryPickItem（见上），不走这里。
    [HarmonyPatch(typeof(PlanetFactory), "PickFrom", new[] { typeof(int), typeof(int), typeof(int), typeof(int[]), typeof(byte), typeof(byte) }, new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Out })]
    internal static class PickFromIntPatch
    {
        // Answers picks from assemblers and labs only, taking one product that appears in needs.
        // Other entities, and ids past entityCursor, go to the original. stack stays 1 and inc
        // stays 0.
        static bool Prefix(PlanetFactory __instance, int entityId, int offset, int filter, int[] needs, out byte stack, out byte inc, ref int __result)
        {
            stack = 1; inc = 0;
            if (needs == null || needs.Length <= 6 || !NeedsUtil.Enabled()) return true;
            try
            {
                if (entityId <= 0 || entityId >= __instance.entityCursor) return true;
                int assemblerId = __instance.entityPool[entityId].assemblerId;
                int labId = __instance.entityPool[entityId].labId;
                if (assemblerId <= 0 && labId <= 0) return true; // 矿物等其他实体走原版

                // The same per-entity mutex the insert prefixes lock, so produced changes do not
                // overlap with served changes.
                lock (__instance.entityMutexs[entityId])
                {
                    int[] products; int[] produced;
                    // A missing recipe leaves products null, and PickProduct then returns 0.
                    if (assemblerId > 0) { ref var f = ref __instance.factorySystem.assemblerPool[assemblerId]; products = f.recipeExecuteData?.products; produced = f.produced; }
                    else { ref var l = ref __instance.factorySystem.labPool[labId]; products = l.recipeExecuteData?.products; produced = l.produced; }
                    __result = PickProduct(products, produced, filter, needs);
                    return false;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[m2] PickFrom(int): " + e);
                return true;
            }
        }

        // Returns the first product, in recipe order, that has a positive id, a positive produced
        // count, passes filter (0 allows any) and appears in needs. Its produced count drops by
        // one. For example, products [a,b], produced [0,3] and needs containing b return b and
        // leave produced at [0,2]. With no match, it returns 0.
        internal static int PickProduct(int[] products, int[] produced, int filter, int[] needs)
        {
            if (products == null || produced == null) return 0;
            int n = products.Length;
            for (int i = 0; i < n; i++)
            {
                int id = products[i];
                if (id <= 0 || produced[i] <= 0) continue;
                if (filter != 0 && filter != id) continue;
                if (!NeedsUtil.Contains(needs, id)) continue;
                produced[i]--;
                return id;
            }
            return 0;
        }
    }
    [HarmonyPatch(typeof(PlanetFactory), "PickFrom", new[] { typeof(uint), typeof(int), typeof(int), typeof(int[]), typeof(byte), typeof(byte) }, new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Out })]
    internal static class PickFromUIntPatch
    {
        // Same top-byte tag layout as the InsertInto(uint) prefix.
        const uint AssemblerTag = 2u << 24;
        const uint LabTag = 7u << 24;
        static bool Prefix(PlanetFactory __instance, uint ioTargetTypedId, int offset, int filter, int[] needs, out byte stack, out byte inc, ref int __result)
        {
            stack = 1; inc = 0;
            if (needs == null || needs.Length <= 6 || !NeedsUtil.Enabled()) return true;
            try
            {
                uint tag = ioTargetTypedId & 0xFF000000;
                // Tags other than assembler and lab are left to the original.
                if (tag != AssemblerTag && tag != LabTag) return true;
                int id = (int)(ioTargetTypedId & 0x00FFFFFFu);
                int[] products; int[] produced; Mutex mtx;
                if (tag == AssemblerTag)
                {
                    // Indices past the pool cursor, and empty slots, are left to the original
                    // instead of refused.
                    if (id <= 0 || id >= __instance.factorySystem.assemblerCursor) return true;
                    ref var f = ref __instance.factorySystem.assemblerPool[id];
                    if (f.id <= 0) return true;
                    products = f.recipeExecuteData?.products; produced = f.produced; mtx = __instance.entityMutexs[f.entityId];
                }
                else
                {
                    if (id <= 0 || id >= __instance.factorySystem.labCursor) return true;
                    ref var l = ref __instance.factorySystem.labPool[id];
                    if (l.id <= 0) return true;
                    products = l.recipeExecuteData?.products; produced = l.produced; mtx = __instance.entityMutexs[l.entityId];
                }
                // The lock is the mutex of the component's own entity, matching the one the insert
                // prefixes take for that entity.
                lock (mtx) { __result = PickFromIntPatch.PickProduct(products, produced, filter, needs); }
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[m2] PickFrom(uint): " + e);
                return true;
            }
        }
    }
}
