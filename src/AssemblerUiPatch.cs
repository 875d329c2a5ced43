/*
 * Postfix on the assembler window's per-frame update that lays out the window's product and input
 * slots to match the current recipe's product and ingredient counts. Update finds the assembler
 * shown by the window and picks a layout. The single-row layout keeps the native groups and adds
 * cloned product slots to the right. The multi-row layout hides the native groups and stacks
 * cloned input and product grids around a downward arrow. Clones are cached per window in Cache
 * and reused; each frame only their visibility, position and contents are rewritten, then
 * ClampWindow keeps the resized window inside its parent. Clicking a cloned product slot moves
 * that product's stored output into the player's inventory through TakeProduct.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DSPRecipeSlots
{
    /// <summary>
    /// 打开产线界面时按配方实际物料数，把输出/输入槽摆成真正会用到的状态。
    /// 判定只看配方。
    /// </summary>
    [HarmonyPatch(typeof(UIAssemblerWindow), "_OnUpdate")]
    internal static class AssemblerUiPatch
    {
        /// <summary>
        /// Set by the first caught exception so an error that repeats every frame is logged only
        /// once; nothing here resets it.
        /// </summary>
        static bool _errorLogged;

        /// <summary>游戏自己的窗口实例 -> 该窗口复制出来的槽列表。</summary>
        static readonly Dictionary<UIAssemblerWindow, WinState> Cache =
            new Dictionary<UIAssemblerWindow, WinState>();

        /// <summary>产品槽尺寸。</summary>
        const float SlotSize = 64f;
        /// <summary>分行布局的行高。</summary>
        const float RowH = 72f;

        /// <summary>槽太多时换成分行布局，每行最多放几个。</summary>
        const int InPerRow = 6;
        /// <summary>
        /// Products per row in the multi-row layout; also the divisor that gives the product row
        /// count.
        /// </summary>
        const int OutPerRow = 6;
        /// <summary>产物数超过这个值就走分行布局。</summary>
        const int MultiOutTrigger = 4;

        /// <summary>
        /// Harmony runs this after the game's own _OnUpdate, so positions and sizes written here
        /// replace the ones the game set that frame.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(UIAssemblerWindow __instance)
        {
            // Exceptions are swallowed here so a layout failure does not escape into the game's
            // window update.
            try { Update(__instance); }
            catch (Exception e)
            {
                if (_errorLogged) return;
                _errorLogged = true;
                Plugin.Log.LogError("[ui] assembler window patch failed: " + e);
            }
        }

        /// <summary>
        /// Returns the cached state for this window instance, creating and storing an empty one on
        /// first use; no entry is removed here.
        /// </summary>
        static WinState GetState(UIAssemblerWindow w)
        {
            WinState st;
            if (Cache.TryGetValue(w, out st) && st != null) return st;
            st = new WinState();
            Cache[w] = st;
            return st;
        }

        /// <summary>
        /// Returns without changing anything when there is no local factory, no assembler id, a
        /// pool entry holding a different id, or no recipe data.
        /// </summary>
        static void Update(UIAssemblerWindow w)
        {
            int id = w.assemblerId;
            PlanetData planet = GameMain.localPlanet;
            PlanetFactory factory = planet != null ? planet.factory : null;
            if (factory == null || id <= 0) return;
            ref AssemblerComponent a = ref factory.factorySystem.assemblerPool[id];
            // A pool entry whose id differs from the requested one does not hold this assembler.
            if (a.id != id) return;
            RecipeExecuteData data = a.recipeExecuteData;
            if (data == null) return;

            int nOut = data.products.Length;
            int nIn = data.requires.Length;
            WinState st = GetState(w);
            // Example: 7 inputs (over 6) or 5 products (over 4) pick the multi-row layout; 6
            // inputs with 4 products stay single-row.
            bool multi = nIn > InPerRow || nOut > MultiOutTrigger;
            st.Multi = multi;
            if (multi) ApplyMulti(w, ref a, data, nIn, nOut, st);
            else ApplySingle(w, ref a, data, nIn, nOut, st);
            // Runs after either layout because both can enlarge the window.
            ClampWindow(w);
        }

        /// <summary>
        /// 单行布局：游戏原生 productGroup/servingGroup 保留，
        /// 第 3 个起的产物槽紧贴原生槽往右追加，箭头、输入组与窗口宽度随之右移。
        /// </summary>
        static void ApplySingle(UIAssemblerWindow w, ref AssemblerComponent a, RecipeExecuteData data,
            int nIn, int nOut, WinState st)
        {
            // Hides slots from a previous multi-row layout so switching to a smaller recipe leaves
            // no stray grid slots.
            HideAll(st.GridProducts);
            HideAll(st.Inputs);
            // Re-enables the native groups that ApplyMulti hides.
            if (w.productGroup != null) w.productGroup.gameObject.SetActive(true);
            if (w.servingGroup != null) w.servingGroup.gameObject.SetActive(true);

            if (w.servingBox != null)
            {
                // One serving column per input, at least 1; OnStorageSizeChanged runs only when
                // the count changes, not every frame.
                int cols = Mathf.Max(1, nIn);
                if (st.ServingCols != cols || w.servingBox.colCount != cols)
                {
                    st.ServingCols = cols;
                    w.servingBox.colCount = cols;
                    w.servingBox.OnStorageSizeChanged();
                }
            }

            // The native group already shows products 0 and 1, so only nOut-2 extras are needed,
            // and firstProduct 2 makes extra i stand for product i+2. Example: nOut 4 gives 2
            // extras for products 2 and 3.
            if (nOut > 2) EnsureSlots(w, st.Extras, nOut - 2, /*input*/ false, 2);
            for (int i = 0; i < st.Extras.Count; ++i)
            {
                int product = i + 2;
                Slot s = st.Extras[i];
                if (s.Root == null) continue;
                // Extras left over from a recipe with more products are hidden, not destroyed.
                if (nOut <= product) { s.Root.SetActive(false); continue; }
                s.Root.SetActive(true);
                RectTransform rt = (RectTransform)s.Root.transform;
                // x = 19 + 64 × product index: product 2 lands at 147, product 3 at 211, directly
                // after the two native slots.
                rt.anchoredPosition = new Vector2(19f + SlotSize * product, 0f);
                rt.sizeDelta = new Vector2(SlotSize, SlotSize);
                FillProduct(s, a, data, product, w);
            }
            // Widens the native product group to nOut slots (at least one).
            if (w.productGroup != null) w.productGroup.sizeDelta = new Vector2(SlotSize * Math.Max(1, nOut), SlotSize);

            // Each product beyond the first shifts the arrow and input group right by one slot
            // width. Example: nOut 3 gives shift 128, arrow at x 208, inputs at x 288.
            float shift = SlotSize * (Math.Max(1, nOut) - 1);
            if (w.speedGroup != null) w.speedGroup.anchoredPosition = new Vector2(80f + shift, 0f);
            SetArrowDirection(w, false);
            if (w.servingGroup != null) w.servingGroup.anchoredPosition = new Vector2(160f + shift, 0f);

            // Example: nIn 2 gives 104; with shift 128 the needed width is 160+128+104+24 = 416.
            float inputsWidth = 50f * Math.Max(1, nIn) + 4f;
            float needed = 160f + shift + inputsWidth + 24f;
            // The window is never narrower than the player inventory (80 + 50 per column, 10
            // columns assumed when no inventory), so 416 becomes 580 with 10 columns.
            float width = Math.Max(80f + (w.playerInventory != null ? w.playerInventory.colCount : 10) * 50f, needed);
            // Single-row layout uses a fixed height of 420.
            if (w.windowTrans != null) w.windowTrans.sizeDelta = new Vector2(width, 420f);
            if (w.playerInventoryGroup != null)
            {
                // Puts the inventory back at y -180, undoing the position ApplyMulti sets.
                w.playerInventoryGroup.anchoredPosition = new Vector2(
                    w.playerInventoryGroup.anchoredPosition.x,
                    -180f);
            }
        }

        /// <summary>
        /// 分行布局：隐藏原生产物组与输入组，上方按行排输入槽，中间放朝下的箭头，
        /// 下方按行排产物槽，窗口高度与玩家背包位置随行数变化。
        /// </summary>
        static void ApplyMulti(UIAssemblerWindow w, ref AssemblerComponent a, RecipeExecuteData data,
            int nIn, int nOut, WinState st)
        {
            // Native groups are hidden and single-row extras too, so only the cloned grids are
            // visible.
            if (w.productGroup != null) w.productGroup.gameObject.SetActive(false);
            if (w.servingGroup != null) w.servingGroup.gameObject.SetActive(false);
            HideAll(st.Extras);

            // Inputs per row, between 1 and 6. Example: nIn 8 gives 6 per row and 2 input rows.
            int perRow = Mathf.Min(InPerRow, Mathf.Max(1, nIn));
            int rowsIn = Mathf.CeilToInt((float)nIn / perRow);
            // At least one product row: nOut 5 gives 1 row, nOut 7 gives 2.
            int rowsOut = Mathf.Max(1, Mathf.CeilToInt(nOut / (float)OutPerRow));

            float topY = -75f;            // 输入行 0 的中心
            // Example with 2 input rows and 1 product row: arrowY = -75-72-32-40 = -219,
            // productTopY = -289, bottomY = -289-0-32-64 = -385, panel height = 385+224 = 609.
            float arrowY = topY - (rowsIn - 1) * RowH - 32f - 40f;
            float productTopY = arrowY - 70f;
            float bottomY = productTopY - (rowsOut - 1) * RowH - 32f - SlotSize;
            float panelH = -bottomY + 204f + 20f;

            // Width of the widest input row: nIn 8 gives 6 × 64 = 384.
            float inWidth = Mathf.Min(nIn, perRow) * SlotSize;

            // 输入槽
            EnsureSlots(w, st.Inputs, nIn, /*input*/ true, 0);
            for (int idx = 0; idx < st.Inputs.Count; ++idx)
            {
                Slot s = st.Inputs[idx];
                if (s.Root == null) continue;
                if (idx >= nIn) { s.Root.SetActive(false); continue; }
                s.Root.SetActive(true);
                RectTransform rt = (RectTransform)s.Root.transform;
                rt.sizeDelta = new Vector2(SlotSize, SlotSize);
                // Row from idx / perRow, column from idx % perRow; every y gets +100. Example: idx
                // 7 with 6 per row is row 1, so x 83 and y -147+100 = -47.
                float row = topY - (idx / perRow) * RowH;
                rt.anchoredPosition = new Vector2(19f + (idx % perRow) * SlotSize, row + 100f);
                FillInput(s, a, data, idx);
            }

            float outWidth = Mathf.Min(nOut, OutPerRow) * SlotSize;
            // The grid is at least 120 wide so the arrow has room when there are few slots.
            float gridWidth = Mathf.Max(Mathf.Max(inWidth, outWidth), 120f);
            // The arrow sits at the grid's horizontal centre: width 384 gives x 211.
            float arrowX = 19f + gridWidth * 0.5f;
            if (w.speedGroup != null)
            {
                w.speedGroup.anchoredPosition = new Vector2(arrowX, arrowY + 100f);
                SetArrowDirection(w, true);
            }

            // 产物槽（每行 OutPerRow 个）
            EnsureSlots(w, st.GridProducts, nOut, /*input*/ false, 0);
            for (int idx = 0; idx < st.GridProducts.Count; ++idx)
            {
                Slot s = st.GridProducts[idx];
                if (s.Root == null) continue;
                if (idx >= nOut) { s.Root.SetActive(false); continue; }
                s.Root.SetActive(true);
                RectTransform rt = (RectTransform)s.Root.transform;
                rt.sizeDelta = new Vector2(SlotSize, SlotSize);
                // Same grid placement as the inputs, starting at productTopY with OutPerRow
                // columns.
                float row = productTopY - (idx / OutPerRow) * RowH;
                rt.anchoredPosition = new Vector2(19f + (idx % OutPerRow) * SlotSize, row + 100f);
                FillProduct(s, a, data, idx, w);
            }

            // Needed width is the grid plus 19 left and 40 right, again raised to the inventory's
            // width if that is larger.
            float needed = 19f + gridWidth + 40f;
            float width = Mathf.Max(80f + (w.playerInventory != null ? w.playerInventory.colCount : 10) * 50f, needed);
            if (w.windowTrans != null) w.windowTrans.sizeDelta = new Vector2(width, panelH);
            if (w.playerInventoryGroup != null)
            {
                // The inventory's y follows bottomY, so it moves down as input or product rows are
                // added.
                w.playerInventoryGroup.anchoredPosition = new Vector2(
                    w.playerInventoryGroup.anchoredPosition.x,
                    bottomY);
            }
        }

        /// <summary>
        /// Rotates every speed arrow 90° about z when down, or back to identity; rotation is
        /// written only when it differs.
        /// </summary>
        static void SetArrowDirection(UIAssemblerWindow w, bool down)
        {
            if (w.speedArrows == null) return;
            Quaternion rot = down ? Quaternion.Euler(0f, 0f, 90f) : Quaternion.identity;
            for (int i = 0; i < w.speedArrows.Length; ++i)
            {
                Image img = w.speedArrows[i];
                if (img == null) continue;
                Transform t = img.transform;
                if (t.localRotation != rot) t.localRotation = rot;
            }
        }

        /// <summary>
        /// Shows product idx: icon, the assembler's stored output as the count, and a button that
        /// is clickable only when that count is above 0.
        /// </summary>
        static void FillProduct(Slot s, AssemblerComponent a, RecipeExecuteData data, int idx, UIAssemblerWindow w)
        {
            int protoId = data.products[idx];
            ItemProto proto = LDB.items.Select(protoId);
            if (s.Icon != null) s.Icon.sprite = proto != null ? proto.iconSprite : null;
            if (s.Count != null) s.Count.text = a.produced[idx].ToString();
            if (s.Button != null) s.Button.interactable = a.produced[idx] > 0;
            if (s.Tips != null && proto != null)
            {
                s.Tips.tips.itemId = protoId;
                s.Tips.tips.itemInc = 0;
                s.Tips.tips.itemCount = 0;
                s.Tips.tips.type = UIButton.ItemTipType.Other;
                s.Tips.tips.corner = 2;
                s.Tips.tips.delay = 0.2f;
            }
            // 进度沿用游戏原生产物槽 0 的进度条。
            if (s.Progress != null)
            {
                // Cloned product slots have no progress of their own and copy the fill of native
                // product slot 0 and its extra ring.
                s.Progress.fillAmount = w.productProgress0 != null ? w.productProgress0.fillAmount : 0f;
            }
            if (s.ExtraProgress != null)
            {
                s.ExtraProgress.fillAmount = w.extraProductProgress0 != null ? w.extraProductProgress0.fillAmount : 0f;
            }
        }

        /// <summary>
        /// Shows ingredient idx with the amount currently loaded, 0 when served is null or too
        /// short; input buttons are never clickable.
        /// </summary>
        static void FillInput(Slot s, AssemblerComponent a, RecipeExecuteData data, int idx)
        {
            int protoId = data.requires[idx];
            ItemProto proto = LDB.items.Select(protoId);
            if (s.Icon != null) s.Icon.sprite = proto != null ? proto.iconSprite : null;
            int count = a.served != null && idx < a.served.Length ? a.served[idx] : 0;
            if (s.Count != null) s.Count.text = count.ToString();
            if (s.Button != null) s.Button.interactable = false;
            if (s.Tips != null && proto != null)
            {
                // Per-cycle amount for the tooltip, 1 when requireCounts is missing or too short.
                int neededPerCycle = data.requireCounts != null && idx < data.requireCounts.Length
                    ? data.requireCounts[idx] : 1;
                s.Tips.tips.itemId = protoId;
                s.Tips.tips.itemInc = 0;
                s.Tips.tips.itemCount = 0;
                s.Tips.tips.type = UIButton.ItemTipType.Other;
                s.Tips.tips.corner = 2;
                s.Tips.tips.delay = 0.2f;
                s.Tips.tips.tipText = neededPerCycle + " / 次";
            }
        }

        /// <summary>
        /// Deactivates every slot in the list, skipping null entries.
        /// </summary>
        static void HideAll(List<Slot> list)
        {
            for (int i = 0; i < list.Count; ++i)
            {
                if (list[i] != null && list[i].Root != null) list[i].Root.SetActive(false);
            }
        }

        /// <summary>
        /// 复制 productGroup，按需追加；产物槽与输入槽都走这条路。
        /// firstProduct 是列表第 0 个槽对应的产物序号。
        /// </summary>
        static void EnsureSlots(UIAssemblerWindow w, List<Slot> list, int need, bool input, int firstProduct)
        {
            // Without a native product group nothing is cloned; callers then only touch slots that
            // already exist.
            if (w.productGroup == null) return;
            Transform parent = w.productGroup.transform.parent;
            while (list.Count < need)
            {
                // Clones the whole native product group under the same parent, so clones share its
                // coordinate space.
                GameObject go = UnityEngine.Object.Instantiate(w.productGroup.gameObject, parent);
                go.name = (input ? "recipeslots-input-" : "recipeslots-product-") + list.Count;
                Slot slot = BuildSlot(go, input);
                // 复制出来的按钮会带过来原生的 onClick，必须摘掉，改成取出对应产物。
                if (!input)
                {
                    // Clone list.Count in this list stands for product firstProduct + list.Count;
                    // the local is declared per iteration, so each handler keeps its own index.
                    int captured = firstProduct + list.Count;
                    if (slot.Button != null)
                    {
                        slot.Button.onClick.RemoveAllListeners();
                        slot.Button.onClick.AddListener(delegate { TakeProduct(w, captured); });
                    }
                }
                list.Add(slot);
            }
            // Runs on every call, so each frame all product buttons get their handlers replaced
            // with ones matching firstProduct + position.
            if (!input)
            {
                // 索引在 onClick 闭包里按添加时的值固化，缓存复用后槽的归属可能已经变了，必须每次重绑。
                for (int i = 0; i < list.Count; ++i)
                {
                    Button btn = list[i].Button;
                    if (btn == null) continue;
                    int captured = firstProduct + i;
                    btn.onClick.RemoveAllListeners();
                    btn.onClick.AddListener(delegate { TakeProduct(w, captured); });
                }
            }
        }

        /// <summary>
        /// 隐藏复制来的第二产物、停止按钮等子物体，只保留 图标 + 数量 + 进度。
        /// </summary>
        static Slot BuildSlot(GameObject go, bool input)
        {
            // Children are looked up by exact name; any that are missing leave the matching field
            // null, which every Fill method checks before use.
            Slot s = new Slot { Root = go };
            Transform root = go.transform;
            RectTransform rootRt = root as RectTransform;
            if (rootRt != null) rootRt.sizeDelta = new Vector2(SlotSize, SlotSize);

            HideChild(root, "product-icon-1");
            HideChild(root, "circle-fg-1");
            HideChild(root, "extra-circle-fg-1");
            HideChild(root, "cnt-text-1");
            HideChild(root, "stop-btn");
            // Input slots also hide both progress rings; the fields below are still set because
            // Find also returns inactive children.
            if (input)
            {
                HideChild(root, "circle-fg");
                HideChild(root, "extra-circle-fg");
            }

            Transform iconT = root.Find("product-icon");
            if (iconT != null)
            {
                s.Icon = iconT.GetComponent<Image>();
                s.Button = iconT.GetComponent<Button>();
                s.Tips = iconT.GetComponent<UIButton>();
            }
            Transform cntT = root.Find("cnt-text");
            if (cntT != null)
            {
                s.Count = cntT.GetComponent<Text>();
                RectTransform rt = cntT as RectTransform;
                if (rt != null)
                {
                    // 数量块下边缘对齐图标下边缘，右边缘对齐图标右边缘。
                    rt.anchorMin = new Vector2(1f, 0f);
                    rt.anchorMax = new Vector2(1f, 0f);
                    rt.pivot = new Vector2(1f, 0f);
                    // With anchor and pivot at bottom-right, the count text sits 9 left of and 7
                    // above the slot's bottom-right corner.
                    rt.anchoredPosition = new Vector2(-9f, 7f);
                    if (s.Count != null) s.Count.alignment = TextAnchor.LowerRight;
                }
                if (input && s.Button != null)
                {
                    // 输入侧只展示数量，不做按钮的过渡效果。
                    s.Button.transition = Selectable.Transition.None;
                }
            }
            Transform progT = root.Find("circle-fg");
            if (progT != null) s.Progress = progT.GetComponent<Image>();
            Transform xProgT = root.Find("extra-circle-fg");
            if (xProgT != null) s.ExtraProgress = xProgT.GetComponent<Image>();
            return s;
        }

        static void HideChild(Transform t, string name)
        {
            Transform c = t.Find(name);
            if (c != null) c.gameObject.SetActive(false);
        }

        /// <summary>把所有已缓存窗口的布局状态写进调试文本。</summary>
        internal static void DumpSlots(StringBuilder sb)
        {
            // For each cached window: assembler id, layout flag, rects of the main groups, all
            // three slot lists and the parent's size.
            foreach (KeyValuePair<UIAssemblerWindow, WinState> kv in Cache)
            {
                UIAssemblerWindow w = kv.Key;
                WinState st = kv.Value;
                // Unity's null check also skips windows that have been destroyed.
                if (w == null || st == null) continue;
                sb.AppendLine("  assemblerId=" + w.assemblerId + " multi=" + st.Multi);
                AppendRect(sb, "window", w.windowTrans);
                AppendRect(sb, "productGroup", w.productGroup);
                AppendRect(sb, "produce", w.produceGroup);
                AppendRect(sb, "playerStorage", w.playerInventoryGroup);
                sb.AppendLine("  extras=" + Describe(st.Extras));
                sb.AppendLine("  gridProducts=" + Describe(st.GridProducts));
                sb.AppendLine("  inputs=" + Describe(st.Inputs));
                RectTransform parent = w.windowTrans != null ? w.windowTrans.parent as RectTransform : null;
                if (parent != null)
                {
                    sb.AppendLine("  windowParent rect=" + parent.rect.size + " pos=" + parent.position);
                }
            }
        }

        /// <summary>
        /// Builds one bracketed entry per slot: name, "(off)" when inactive, anchored position,
        /// count text with its anchor, pivot and position, and the world bottom-left corner.
        /// </summary>
        static string Describe(List<Slot> list)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            for (int i = 0; i < list.Count; ++i)
            {
                Slot s = list[i];
                if (i > 0) sb.Append(',');
                if (s == null || s.Root == null)
                {
                    sb.Append("null");
                    continue;
                }
                RectTransform rt = s.Root.transform as RectTransform;
                sb.Append(s.Root.name).Append(s.Root.activeSelf ? "" : "(off)").Append('@')
                    .Append(rt != null ? rt.anchoredPosition.ToString("F0") : "?");
                if (s.Count != null)
                {
                    RectTransform crt = s.Count.rectTransform;
                    sb.Append(" cnt='").Append(s.Count.text).Append("'")
                        .Append(s.Count.gameObject.activeSelf ? "" : "(off)")
                        .Append(" a=").Append(crt.anchorMin.ToString("F2"))
                        .Append(" p=").Append(crt.pivot.ToString("F2"))
                        .Append(" pos=").Append(crt.anchoredPosition.ToString("F0"));
                }
                else
                {
                    sb.Append(" cnt=null");
                }
                if (rt != null)
                {
                    Vector3[] corners = new Vector3[4];
                    rt.GetWorldCorners(corners);
                    sb.Append(" scr=").Append(corners[0].ToString("F0"));
                }
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// GetWorldCorners fills bottom-left first and top-right third, so wMin and wMax span the
        /// rect.
        /// </summary>
        static void AppendRect(StringBuilder sb, string name, RectTransform rt)
        {
            if (rt == null)
            {
                sb.AppendLine("  " + name + "=null");
                return;
            }
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            sb.AppendLine("  " + name + " pos=" + rt.anchoredPosition.ToString("F0")
                + " size=" + rt.sizeDelta.ToString("F0")
                + " anchor=" + rt.anchorMin.ToString("F2") + "/" + rt.anchorMax.ToString("F2")
                + " pivot=" + rt.pivot.ToString("F2")
                + " wMin=" + corners[0].ToString("F0")
                + " wMax=" + corners[2].ToString("F0"));
        }

        /// <summary>
        /// 单点锚定的窗口变大后可能超出父区域，把它的位置夹回父区域内，保证整个窗口可见。
        /// </summary>
        internal static void ClampWindow(UIAssemblerWindow w)
        {
            // Only windows anchored to a single point are clamped; stretched anchors are left
            // alone.
            if (w == null || w.windowTrans == null) return;
            RectTransform parent = w.windowTrans.parent as RectTransform;
            if (parent == null) return;
            RectTransform rt = w.windowTrans;
            float parentWidth = parent.rect.width;
            float parentHeight = parent.rect.height;
            float width = rt.sizeDelta.x;
            float height = rt.sizeDelta.y;
            if (rt.anchorMin.x == rt.anchorMax.x && rt.anchorMin.y == rt.anchorMax.y)
            {
                Vector2 pos = rt.anchoredPosition;
                // Bounds assume the anchor sits at the parent's centre. Example: parent 1920 wide,
                // window 600 wide, pivot 0.5 gives x between -660 and 660.
                float minX = -parentWidth * 0.5f + width * rt.pivot.x;
                float maxX = parentWidth * 0.5f - width * (1f - rt.pivot.x);
                float minY = -parentHeight * 0.5f + height * rt.pivot.y;
                float maxY = parentHeight * 0.5f - height * (1f - rt.pivot.y);
                // Min/Max keep the range valid when the window is larger than the parent and minX
                // exceeds maxX.
                float x = Mathf.Clamp(pos.x, Mathf.Min(minX, maxX), Mathf.Max(minX, maxX));
                float y = Mathf.Clamp(pos.y, Mathf.Min(minY, maxY), Mathf.Max(minY, maxY));
                // Moves under half a unit are ignored so the position is not rewritten every
                // frame.
                if (Mathf.Abs(x - pos.x) > 0.5f || Mathf.Abs(y - pos.y) > 0.5f)
                {
                    rt.anchoredPosition = new Vector2(x, y);
                }
            }
        }

        /// <summary>
        /// Takes product index from the open assembler window; returns false only when there is no
        /// window, and true even if nothing was moved.
        /// </summary>
        internal static bool ClickProduct(int index)
        {
            UIRoot ui = UIRoot.instance;
            UIAssemblerWindow w = ui != null && ui.uiGame != null ? ui.uiGame.assemblerWindow : null;
            if (w == null) return false;
            TakeProduct(w, index);
            return true;
        }

        /// <summary>
        /// Checks everything again at click time, since the window may now show another assembler
        /// or recipe than when the handler was bound.
        /// </summary>
        static void TakeProduct(UIAssemblerWindow w, int index)
        {
            PlanetData planet = GameMain.localPlanet;
            PlanetFactory factory = planet != null ? planet.factory : null;
            Player player = GameMain.mainPlayer;
            if (factory == null || player == null) return;
            int id = w.assemblerId;
            if (id <= 0) return;
            ref AssemblerComponent a = ref factory.factorySystem.assemblerPool[id];
            if (a.id != id || a.recipeExecuteData == null) return;
            int[] products = a.recipeExecuteData.products;
            if (index < 0 || index >= products.Length) return;
            if (a.produced[index] <= 0) return;
            // 手里有东西就不取。
            if (player.inhandItemId > 0) return;
            // TryAddItemToPackage returns how many items fit; only that many are removed from the
            // assembler, the rest stay stored.
            int added = player.TryAddItemToPackage(products[index], a.produced[index], 0, false, 0, false);
            factory.factorySystem.assemblerPool[id].produced[index] -= added;
            // Shows the pickup popup only when at least one item was added.
            if (added > 0) UIItemup.Up(products[index], added);
        }

        /// <summary>
        /// References to one cloned slot's root and children; any child field is null when
        /// BuildSlot did not find that child.
        /// </summary>
        sealed class Slot
        {
            public GameObject Root;
            public Image Icon;
            public Text Count;
            public Image Progress;
            public Image ExtraProgress;
            public Button Button;
            public UIButton Tips;
        }

        sealed class WinState
        {
            /// <summary>
            /// Last column count pushed to servingBox, compared so OnStorageSizeChanged runs only
            /// on change.
            /// </summary>
            public int ServingCols;
            /// <summary>
            /// Last chosen layout, read only by DumpSlots.
            /// </summary>
            public bool Multi;
            /// <summary>
            /// Single-row extras; entry i shows product i+2.
            /// </summary>
            public readonly List<Slot> Extras = new List<Slot>();
            public readonly List<Slot> GridProducts = new List<Slot>();
            public readonly List<Slot> Inputs = new List<Slot>();
        }
    }
}
