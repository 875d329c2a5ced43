// Stand-in for the game's UI types (Assembly-CSharp): UIButton, UIItemup, UIRoot and UIGame, the item
// grids and the assembler and lab windows. Not the game's code: the windows are plain windows built in
// code, with the children src/ looks up by name, and their own updates do the plain six-slot work.
using System;
using UnityEngine;
using UnityEngine.UI;

internal static class UIBuild
{
    /// <summary>A UI child placed from parent's top-left corner, its pivot at (px, py).</summary>
    internal static T Add<T>(Transform parent, string name, float x, float y, float w, float h, float px = 0f, float py = 0.5f) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.parent = parent;
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(px, py);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    /// <summary>A window centred in parent; its component builds its children in Awake.</summary>
    internal static T Window<T>(Transform parent, string name, float w, float h) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.parent = parent;
        rt.sizeDelta = new Vector2(w, h);
        return go.AddComponent<T>();
    }
}

public class UIButton : MonoBehaviour
{
    public enum ItemTipType { Other, Item }

    public struct TipSettings
    {
        public int itemId, itemInc, itemCount, corner;
        public float delay;
        public string tipText;
        public ItemTipType type;
    }

    public Button button;
    public TipSettings tips;
}

public static class UIItemup
{
    /// <summary>The "+count item" note shown when items reach the package.</summary>
    public static void Up(int itemId, int count) { Console.WriteLine("[item up] +" + count + " of item " + itemId); }
}

/// <summary>A 1920 by 1080 screen holding the game's UI.</summary>
public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;

    void Awake()
    {
        instance = this;
        ((RectTransform)transform).sizeDelta = new Vector2(1920f, 1080f);
        var game = new GameObject("Game UI", typeof(RectTransform));
        var rt = (RectTransform)game.transform;
        rt.parent = transform;
        rt.anchorMin = new Vector2(0f, 0f);
        rt.anchorMax = new Vector2(1f, 1f);
        uiGame = game.AddComponent<UIGame>();
    }
}

public class UIGame : MonoBehaviour
{
    public UIAssemblerWindow assemblerWindow;
    public UILabWindow labWindow;

    void Awake()
    {
        assemblerWindow = UIBuild.Window<UIAssemblerWindow>(transform, "Assembler Window", 580f, 420f);
        labWindow = UIBuild.Window<UILabWindow>(transform, "Lab Window", 640f, 420f);
    }
}

/// <summary>A grid of item cells, 50 wide each.</summary>
public class UIStorageGrid : MonoBehaviour
{
    public int colCount = 10;

    public void OnStorageSizeChanged() { ((RectTransform)transform).sizeDelta = new Vector2(colCount * 50f, 50f); }
}

/// <summary>Two product slots, the speed arrows, the serving box and the player's inventory.</summary>
public class UIAssemblerWindow : MonoBehaviour
{
    public int assemblerId;
    public RectTransform windowTrans, productGroup, produceGroup, servingGroup, speedGroup, playerInventoryGroup;
    public UIStorageGrid servingBox, playerInventory;
    public Image[] speedArrows;
    public Image productProgress0, extraProductProgress0;
    Image productIcon, productIcon1;
    Text productCount, productCount1;

    void Awake()
    {
        windowTrans = (RectTransform)transform;
        produceGroup = UIBuild.Add<RectTransform>(transform, "produce", 0f, -100f, 560f, 128f, 0f, 1f);
        productGroup = UIBuild.Add<RectTransform>(produceGroup, "product", 19f, 0f, 128f, 64f);
        productIcon = UIBuild.Add<Image>(productGroup, "product-icon", 0f, -32f, 64f, 64f);
        Button button = productIcon.gameObject.AddComponent<Button>();
        productIcon.gameObject.AddComponent<UIButton>().button = button;
        button.onClick.AddListener(() => OnProductClick(0));
        productCount = UIBuild.Add<Text>(productGroup, "cnt-text", 24f, -52f, 40f, 20f);
        productProgress0 = UIBuild.Add<Image>(productGroup, "circle-fg", 0f, -32f, 64f, 64f);
        extraProductProgress0 = UIBuild.Add<Image>(productGroup, "extra-circle-fg", 0f, -32f, 64f, 64f);
        productIcon1 = UIBuild.Add<Image>(productGroup, "product-icon-1", 64f, -32f, 64f, 64f);
        productIcon1.gameObject.AddComponent<Button>().onClick.AddListener(() => OnProductClick(1));
        UIBuild.Add<Image>(productGroup, "circle-fg-1", 64f, -32f, 64f, 64f);
        UIBuild.Add<Image>(productGroup, "extra-circle-fg-1", 64f, -32f, 64f, 64f);
        productCount1 = UIBuild.Add<Text>(productGroup, "cnt-text-1", 88f, -52f, 40f, 20f);
        UIBuild.Add<Button>(productGroup, "stop-btn", 56f, -8f, 16f, 16f);
        speedGroup = UIBuild.Add<RectTransform>(produceGroup, "speed", 80f, 0f, 64f, 64f, 0.5f);
        speedArrows = new[] { UIBuild.Add<Image>(speedGroup, "arrow-0", 0f, -24f, 64f, 16f), UIBuild.Add<Image>(speedGroup, "arrow-1", 0f, -40f, 64f, 16f) };
        servingGroup = UIBuild.Add<RectTransform>(produceGroup, "serving", 160f, 0f, 104f, 64f);
        servingBox = UIBuild.Add<UIStorageGrid>(servingGroup, "serving-box", 2f, -32f, 100f, 50f);
        playerInventoryGroup = UIBuild.Add<RectTransform>(transform, "player-inventory", 40f, -180f, 500f, 200f, 0f, 1f);
        playerInventory = playerInventoryGroup.gameObject.AddComponent<UIStorageGrid>();
    }

    /// <summary>Shows the first two products of the assembler: icon and count.</summary>
    public void _OnUpdate()
    {
        PlanetFactory factory = GameMain.localPlanet?.factory;
        if (factory == null || assemblerId <= 0) return;
        AssemblerComponent a = factory.factorySystem.assemblerPool[assemblerId];
        int[] products = a.recipeExecuteData?.products;
        if (products == null) return;
        productIcon.sprite = LDB.items.Select(products[0])?.iconSprite;
        productCount.text = a.produced[0].ToString();
        productIcon1.gameObject.SetActive(products.Length > 1);
        productCount1.gameObject.SetActive(products.Length > 1);
        if (products.Length < 2) return;
        productIcon1.sprite = LDB.items.Select(products[1])?.iconSprite;
        productCount1.text = a.produced[1].ToString();
    }

    /// <summary>Moves the product's count into the player's package.</summary>
    void OnProductClick(int index)
    {
        PlanetFactory factory = GameMain.localPlanet?.factory;
        if (factory == null || GameMain.mainPlayer == null || assemblerId <= 0) return;
        ref AssemblerComponent a = ref factory.factorySystem.assemblerPool[assemblerId];
        if (a.recipeExecuteData == null || a.produced[index] <= 0) return;
        a.produced[index] -= GameMain.mainPlayer.TryAddItemToPackage(a.recipeExecuteData.products[index], a.produced[index], 0, false, 0, false);
    }
}

/// <summary>Six matrix slots in matrix-group/matrix, with a panel to their right.</summary>
public class UILabWindow : MonoBehaviour
{
    public RectTransform windowTrans;
    public UIButton[] itemButtons;
    public Image[] itemIcons, itemPercents, itemLocks, itemIncs;
    public Text[] itemCountTexts;
    ItemProto[] matrixProtos;
    RecipeProto[] matrixRecipes;

    void Awake()
    {
        windowTrans = (RectTransform)transform;
        var group = UIBuild.Add<RectTransform>(transform, "matrix-group", 0f, 0f, 640f, 420f, 0f, 1f);
        var matrix = UIBuild.Add<RectTransform>(group, "matrix", 20f, -60f, 288f, 288f, 0f, 1f);
        UIBuild.Add<Image>(matrix, "lines", 0f, -144f, 288f, 288f);
        UIBuild.Add<Image>(group, "panel", 380f, -60f, 240f, 300f, 0f, 1f);
        itemButtons = new UIButton[6];
        itemIcons = new Image[6];
        itemPercents = new Image[6];
        itemLocks = new Image[6];
        itemIncs = new Image[18];
        itemCountTexts = new Text[6];
        for (int i = 0; i < 6; i++)
        {
            UIButton slot = itemButtons[i] = UIBuild.Add<UIButton>(matrix, "circle-" + i, i % 3 * 96f + 8f, -(i / 3) * 96f - 48f, 80f, 80f);
            slot.button = slot.gameObject.AddComponent<Button>();
            itemIcons[i] = UIBuild.Add<Image>(slot.transform, "icon", 8f, -40f, 64f, 64f);
            for (int k = 0; k < 3; k++) itemIncs[i * 3 + k] = UIBuild.Add<Image>(itemIcons[i].transform, "inc-" + (k + 1), 48f, -8f - 12f * k, 12f, 12f);
            itemPercents[i] = UIBuild.Add<Image>(slot.transform, "fg", 0f, -40f, 80f, 80f);
            itemCountTexts[i] = UIBuild.Add<Text>(slot.transform, "cnt-text", 40f, -70f, 40f, 20f);
            itemLocks[i] = UIBuild.Add<Image>(slot.transform, "locked", 24f, -40f, 32f, 32f);
            itemLocks[i].enabled = false;
        }
    }

    /// <summary>One matrix proto and recipe per matrix id (the stand-in's matrix recipes share their matrix's id).</summary>
    public void _OnInit()
    {
        int[] ids = LabComponent.matrixIds;
        matrixProtos = new ItemProto[ids.Length];
        matrixRecipes = new RecipeProto[ids.Length];
        for (int i = 0; i < ids.Length; i++)
        {
            matrixProtos[i] = LDB.items.Select(ids[i]);
            matrixRecipes[i] = LDB.recipes.Select(ids[i]);
        }
    }

    /// <summary>Shows each slot's matrix: icon and tip.</summary>
    public void _OnUpdate()
    {
        for (int i = 0; i < itemButtons.Length; i++)
        {
            ItemProto proto = matrixProtos[i];
            itemIcons[i].sprite = proto?.iconSprite;
            itemIcons[i].enabled = true;
            itemButtons[i].tips.itemId = proto != null ? proto.ID : 0;
        }
    }
}
