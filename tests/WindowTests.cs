/*
 * Drives the patched assembler and lab windows through their update calls and checks where the
 * added slots sit and what they show. It covers how the game's groups move or hide for large
 * recipes and how the layout returns when a smaller recipe is shown. It also covers how clicking
 * an extra product slot moves items into the player's package.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DSPRecipeSlots.Tests
{
    public class AssemblerWindowTests : HostTest
    {
        readonly PlanetFactory factory = new PlanetFactory(8);
        readonly UIAssemblerWindow window;

        public AssemblerWindowTests()
        {
            foreach (int id in new[] { 1101, 1201, 1202, 1203, 1204, 1205 }) LDB.items.Add(new ItemProto { ID = id, iconSprite = new Sprite() });
            GameMain.localPlanet = new PlanetData { factory = factory };
            GameMain.mainPlayer = new Player();
            window = new GameObject("UI Root", typeof(RectTransform)).AddComponent<UIRoot>().uiGame.assemblerWindow;
        }

        /// <summary>
        /// Adds an assembler with the recipe, points the window at it, and returns the pool entry
        /// so a test can change its counts.
        /// </summary>
        ref AssemblerComponent Show(RecipeExecuteData recipe)
        {
            int id = factory.AddAssembler();
            factory.factorySystem.assemblerPool[id].SetRecipe(1, recipe);
            window.assemblerId = id;
            return ref factory.factorySystem.assemblerPool[id];
        }

        /// <summary>The shown slot the plugin added under this name.</summary>
        Transform Slot(string name)
        {
            Transform group = window.produceGroup;
            // Single fails on zero or several active matches, so each lookup also asserts there is
            // exactly one such slot.
            return Enumerable.Range(0, group.childCount).Select(group.GetChild).Single(t => t.name == name && t.gameObject.activeSelf);
        }

        [Fact]
        public void ThreeProductsGetOneExtraSlotInTheGameRow()
        {
            ref AssemblerComponent a = ref Show(Recipe(2, 1201, 1202, 1203));
            // The third product has no game slot, so its count should appear in the first extra
            // slot.
            a.produced[2] = 5;
            window._OnUpdate();
            Transform extra = Slot("recipeslots-product-0");
            Assert.Equal(new Vector2(147f, 0f), ((RectTransform)extra).anchoredPosition);
            Assert.Equal("5", extra.Find("cnt-text").GetComponent<Text>().text);
            Assert.Same(LDB.items.Select(1203).iconSprite, extra.Find("product-icon").GetComponent<Image>().sprite);
            Assert.Equal(1203, extra.Find("product-icon").GetComponent<UIButton>().tips.itemId);
            Assert.True(extra.Find("product-icon").GetComponent<Button>().interactable);
            Assert.False(extra.Find("product-icon-1").gameObject.activeSelf || extra.Find("stop-btn").gameObject.activeSelf);
            Assert.True(window.productGroup.gameObject.activeSelf);
            // One extra slot pushes the speed and serving groups right, and the serving box drops
            // to two columns.
            Assert.Equal(new Vector2(208f, 0f), window.speedGroup.anchoredPosition);
            Assert.Equal(new Vector2(288f, 0f), window.servingGroup.anchoredPosition);
            Assert.Equal(2, window.servingBox.colCount);
            Assert.Equal(new Vector2(580f, 420f), window.windowTrans.sizeDelta);
        }

        [Fact]
        public void EightInputsAndFiveProductsUseTheRowLayoutUntilTheRecipeIsSmallAgain()
        {
            Show(Recipe(8, 1201, 1202, 1203, 1204, 1205));
            window._OnUpdate();
            // Eight inputs and five products switch to the row layout: a taller window, a speed
            // group turned to point down, and the game's own product and serving groups hidden.
            Assert.Equal(new Vector2(580f, 609f), window.windowTrans.sizeDelta);
            Assert.Equal(new Vector2(211f, -119f), window.speedGroup.anchoredPosition);
            Assert.Equal(Quaternion.Euler(0f, 0f, 90f), window.speedArrows[0].transform.localRotation);
            Assert.Equal(new Vector2(83f, -47f), ((RectTransform)Slot("recipeslots-input-7")).anchoredPosition);
            Assert.Equal(new Vector2(275f, -189f), ((RectTransform)Slot("recipeslots-product-4")).anchoredPosition);
            Assert.Equal(-385f, window.playerInventoryGroup.anchoredPosition.y);
            Assert.False(window.productGroup.gameObject.activeSelf || window.servingGroup.gameObject.activeSelf);
            // Input slots are display-only: they show a tooltip but are not clickable and have no
            // progress circle.
            Transform input = Slot("recipeslots-input-0");
            Assert.Equal("1 / 次", input.Find("product-icon").GetComponent<UIButton>().tips.tipText);
            Assert.False(input.Find("product-icon").GetComponent<Button>().interactable);
            Assert.False(input.Find("circle-fg").gameObject.activeSelf);

            // Showing a small recipe afterwards must restore the size, rotation and inventory
            // position, and hide every row slot but the one extra product.
            Show(Recipe(2, 1201, 1202, 1203));
            window._OnUpdate();
            Assert.Equal(new Vector2(580f, 420f), window.windowTrans.sizeDelta);
            Assert.Equal(Quaternion.identity, window.speedArrows[0].transform.localRotation);
            Assert.Equal(-180f, window.playerInventoryGroup.anchoredPosition.y);
            Assert.Equal(new[] { "recipeslots-product-0" }, Enumerable.Range(0, window.produceGroup.childCount).Select(window.produceGroup.GetChild)
                .Where(t => t.gameObject.activeSelf && t.name.StartsWith("recipeslots-")).Select(t => t.name));
        }

        [Fact]
        public void TheWindowIsKeptInsideItsParent()
        {
            Show(Recipe(8, 1201));
            // A position far outside the parent is clamped back to (670, -235.5).
            window.windowTrans.anchoredPosition = new Vector2(2000f, -900f);
            window._OnUpdate();
            Assert.Equal(new Vector2(670f, -235.5f), window.windowTrans.anchoredPosition);
        }

        [Fact]
        public void ClickingAnExtraSlotMovesThatProductIntoThePackage()
        {
            ref AssemblerComponent a = ref Show(Recipe(2, 1201, 1202, 1203));
            a.produced[0] = 4;
            a.produced[2] = 5;
            window._OnUpdate();
            Button button = Slot("recipeslots-product-0").Find("product-icon").GetComponent<Button>();
            GameMain.mainPlayer.inhandItemId = 1101;
            // While the hand holds an item, clicking moves nothing.
            button.onClick.Invoke();
            Assert.Equal(5, a.produced[2]);
            GameMain.mainPlayer.inhandItemId = 0;
            // With an empty hand, all five of the third product go into package grid 0.
            button.onClick.Invoke();
            Assert.Equal(new[] { 4, 0, 0 }, a.produced);
            Assert.Equal(1203, GameMain.mainPlayer.package.grids[0].itemId);
            Assert.Equal(5, GameMain.mainPlayer.package.grids[0].count);
            a.produced[2] = 5;
            // A one-grid package with a stack size of 3 only takes 3 of 5, so 2 stay in produced.
            GameMain.mainPlayer.package = new StorageComponent(1);
            GameMain.mainPlayer.package.grids[0].stackSize = 3;
            button.onClick.Invoke();
            Assert.Equal(new[] { 4, 0, 2 }, a.produced);
        }
    }

    public class LabWindowTests : HostTest
    {
        /// <summary>
        /// One extra matrix gives seven known matrices across the nine buttons.
        /// </summary>
        public LabWindowTests() : base("[Lab]\nExtraMatrixIds = 6007\n") { }

        [Fact]
        public void TheLabWindowGetsNineSlotsOnAThreeColumnGrid()
        {
            LDB.items.Add(new ItemProto { ID = 6007 });
            VFPreload.InvokeOnLoadWorkEnded();
            UILabWindow w = new GameObject("UI Root", typeof(RectTransform)).AddComponent<UIRoot>().uiGame.labWindow;
            w._OnInit();
            w._OnUpdate();
            Assert.Equal(9, w.itemButtons.Length);
            Assert.Equal(6007, w.itemButtons[6].tips.itemId);
            Vector3[] at = w.itemButtons.Select(b => w.windowTrans.InverseTransformPoint(b.transform.position)).ToArray();
            for (int i = 0; i < 9; i++)
            {
                // Buttons form a three-column grid 96 units apart, filling each row left to right
                // before moving down.
                Assert.Equal(at[0].x + i % 3 * 96f, at[i].x, 3);
                Assert.Equal(at[0].y - i / 3 * 96f, at[i].y, 3);
            }
            Assert.True(w.itemIcons[6].enabled && !w.itemLocks[6].enabled);
            for (int i = 7; i < 9; i++)
                Assert.True(!w.itemIcons[i].enabled && w.itemLocks[i].enabled && !w.itemButtons[i].button.interactable && w.itemButtons[i].tips.itemId == 0);
            Assert.False(w.transform.Find("matrix-group/matrix/lines").gameObject.activeSelf);
        }
    }
}
