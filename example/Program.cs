// Plays the host's part: creates the plugin as BepInEx does, ends the game's loading, builds one planet
// and takes each patched path once, printing what came back. Run from the project root, so the config
// file lands in BepInEx/config/ there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DSPRecipeSlots;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Each console line starts with a bracketed number naming the check it belongs to; the numbers
/// follow no run order, so [8] is printed before [2] and again near the end.
/// </summary>
static class Program
{
    /// <summary>
    /// The eight input ids: SetRecipe gets all of them, the production lab near the end of
    /// PlayPlanet takes the first seven, and Main registers each one as an item.
    /// </summary>
    static readonly int[] Inputs = { 1101, 1102, 1103, 1104, 1105, 1106, 1107, 1108 };

    /// <summary>
    /// Protos are registered before the plugin is created, and both happen before EndLoading and
    /// PlayPlanet run, so every later step finds the items, the tech and the plugin in place.
    /// </summary>
    static void Main()
    {
        // Registers the inputs, the products 1201 to 1203 used by the assembler recipes, and ids
        // 6001 to 6007; each item gets a sprite named after its id, which the windows' _OnUpdate
        // shows as the icon.
        foreach (int id in Inputs.Concat(new[] { 1201, 1202, 1203, 6001, 6002, 6003, 6004, 6005, 6006, 6007 }))
            LDB.items.Add(new ItemProto { ID = id, Name = "item " + id, iconSprite = new Sprite { name = "icon " + id } });
        // Tech 1001 is the one GameMain.history names as current in PlayPlanet and the id later
        // fed to Import; it lists items 6001 and 6007 at 3600 points each.
        LDB.techs.Add(new TechProto { ID = 1001, Items = new[] { 6001, 6007 }, ItemPoints = new[] { 3600, 3600 } });
        // In the Unity stub AddComponent runs the plugin's Awake inside this call, and
        // BaseUnityPlugin's constructor has already opened the config file under the current
        // directory's BepInEx/config.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // Game methods are called from methods compiled after the plugin has loaded, as in the host.
        EndLoading();
        PlayPlanet();
    }

    static void EndLoading()
    {
        VFPreload.InvokeOnLoadWorkEnded();
        // Printed right after the end-of-loading call, so this [8] line shows the matrix ids and
        // the number of point slots as they stand once loading has ended.
        Console.WriteLine("[8] matrices after loading: LabComponent " + J(LabComponent.matrixIds) + ", TechProto " + J(TechProto.matrixIds) + ", points " + LabComponent.matrixPoints.Length);
    }

    static void PlayPlanet()
    {
        var factory = new PlanetFactory(32);
        // Both window classes look the factory up through GameMain.localPlanet; mainPlayer is set
        // as well, since OnProductClick returns at once without a player.
        GameMain.localPlanet = new PlanetData { factory = factory };
        GameMain.mainPlayer = new Player();
        // Names tech 1001 from Main, the same tech both research labs are later set to.
        GameMain.history = new GameHistoryData { currentTech = 1001 };
        FactorySystem fs = factory.factorySystem;

        int aid = factory.AddAssembler();
        // A ref into the pool, so SetRecipe and the later writes to produced change the pool's own
        // entry.
        ref AssemblerComponent a = ref fs.assemblerPool[aid];
        a.SetRecipe(1, new RecipeExecuteData { requires = Inputs, requireCounts = new[] { 1, 1, 1, 1, 1, 1, 1, 1 }, products = new[] { 1201, 1202 }, timeSpend = 60 });
        Console.WriteLine("[2] SetRecipe, eight inputs: needs length " + a.needs.Length);
        // The tick is set before UpdateNeeds and is also passed to both GameTickLabResearchMode
        // calls below.
        GameMain.gameTick = 3;
        a.UpdateNeeds();
        Console.WriteLine("[2] UpdateNeeds at tick 3: needs " + J(a.needs));

        // The first two calls feed inputs, once by entity id and once by a typed id; the third
        // offers 1203, which is one of the recipe's products, not one of its inputs.
        int took = factory.InsertInto(a.entityId, 0, 1107, 2, 1, out byte remainInc);
        // Typed id: 2 in the top eight bits and the pool index in the low 24; with aid 1 it is 2 ×
        // 16777216 + 1 = 33554433.
        int tookTyped = factory.InsertInto(2u << 24 | (uint)aid, 0, 1108, 1, 0, out remainInc);
        int refused = factory.InsertInto(a.entityId, 0, 1203, 1, 0, out remainInc);
        Console.WriteLine("[3] InsertInto: 1107 x2 took " + took + ", typed 1108 x1 took " + tookTyped + ", 1203 took " + refused + "; served " + J(a.served));

        // A belt of length 100 with 1107 placed at 20 and 1108 at 94; all three belt calls below
        // get the assembler's needs as their filter.
        var belt = new CargoPath(100);
        belt.TryInsertItem(20, 1107, 1, 0);
        belt.TryInsertItem(94, 1108, 1, 0);
        int picked = belt.TryPickItem(10, 20, 0, a.needs, out byte stack, out byte inc);
        bool canRear = belt.CanPickItemFromRear(a.needs);
        int rear = belt.TryPickItemAtRear(a.needs, out int needIdx, out stack, out inc);
        // Cargo left counts the pool slots whose item is not 0 after the picks.
        Console.WriteLine("[4] belt: TryPickItem " + picked + ", CanPickItemFromRear " + canRear + ", TryPickItemAtRear " + rear + " (needIdx " + needIdx + "), cargo left " + belt.cargoContainer.cargoPool.Count(c => c.item != 0));

        var box = new StorageComponent(10);
        box.AddItem(1107, 30, 40);
        // itemId and count are passed by ref and printed afterwards as the item and the amount
        // taken, which is why they are reset before each take.
        int itemId = 0, count = 10;
        box.TakeTailItems(ref itemId, ref count, a.needs, out int takenInc, false);
        Console.WriteLine("[5] storage: TakeTailItems took " + count + " of " + itemId + " (inc " + takenInc + "), box keeps " + box.grids[0].count);

        var station = new StationComponent(5);
        station.storage[0] = new StationStore { itemId = 1108, count = 50 };
        // Asks the station, whose first store holds 50 of 1108, for 20 of it.
        itemId = 1108; count = 20;
        station.TakeItem(ref itemId, ref count, a.needs, out takenInc);
        Console.WriteLine("[6] station: TakeItem gave " + count + " of " + itemId + ", station keeps " + station.storage[0].count);

        // Gives the two products counts, 4 and 3, so PickFrom has products to take.
        a.produced[0] = 4; a.produced[1] = 3;
        // Six of the inputs plus both products.
        int[] wants = { 1101, 1102, 1103, 1104, 1105, 1106, 1201, 1202 };
        // Filter 0 through the entity id first, then filter 1202 through the typed id of the same
        // assembler.
        int product = factory.PickFrom(a.entityId, 0, 0, wants, out stack, out inc);
        int productTyped = factory.PickFrom(2u << 24 | (uint)aid, 0, 1202, wants, out stack, out inc);
        Console.WriteLine("[7] PickFrom: " + product + ", typed with filter 1202: " + productTyped + "; produced " + J(a.produced));

        // Two research labs on tech 1001, the bottom one linked to the top through nextLabId.
        int bottom = factory.AddLab(), top = factory.AddLab();
        fs.labPool[bottom].SetFunction(true, 0, null, 1001);
        fs.labPool[top].SetFunction(true, 0, null, 1001);
        fs.labPool[bottom].nextLabId = top;
        // One tick before any matrices arrive, so the printed needs are what the labs ask for
        // while empty.
        fs.GameTickLabResearchMode(GameMain.gameTick);
        Console.WriteLine("[9] research labs ask for " + J(fs.labPool[bottom].needs) + "; tech points " + J(LabComponent.matrixPoints));
        // The sum of what the bottom lab accepted out of 5 of 6001 and 2 of 6007.
        int matrices = factory.InsertInto(fs.labPool[bottom].entityId, 0, 6001, 5, 0, out remainInc)
            + factory.InsertInto(fs.labPool[bottom].entityId, 0, 6007, 2, 0, out remainInc);
        fs.GameTickLabResearchMode(GameMain.gameTick);
        Console.WriteLine("[9] " + matrices + " matrices in, one tick: bottom served " + J(fs.labPool[bottom].matrixServed) + " researching " + fs.labPool[bottom].replicating
            + ", top served " + J(fs.labPool[top].matrixServed) + " researching " + fs.labPool[top].replicating);

        var stream = new MemoryStream();
        new BinaryWriter(stream).Write(1001);
        // Rewound so Import reads the int 1001 from the stream's start.
        stream.Position = 0;
        // Cleared first, so any nonzero points printed next can only have come from Import.
        Array.Clear(LabComponent.matrixPoints, 0, LabComponent.matrixPoints.Length);
        GameMain.history.Import(new BinaryReader(stream));
        Console.WriteLine("[8] points after GameHistoryData.Import of tech 1001: " + J(LabComponent.matrixPoints));

        int plant = factory.AddLab();
        ref LabComponent lab = ref fs.labPool[plant];
        // Production mode with the first seven inputs, one of each per round, and the single
        // product 6003.
        lab.SetFunction(false, 2, new RecipeExecuteData { requires = Inputs.Take(7).ToArray(), requireCounts = new[] { 1, 1, 1, 1, 1, 1, 1 }, products = new[] { 6003 }, timeSpend = 60 }, 0);
        lab.UpdateNeedsAssemble();
        Console.WriteLine("[10] production lab, seven inputs: needs " + J(lab.needs));
        // One of each of the seven inputs, so the lab holds a full set before
        // InternalUpdateAssemble runs.
        foreach (int input in Inputs.Take(7)) factory.InsertInto(lab.entityId, 0, input, 1, 0, out remainInc);
        uint made = lab.InternalUpdateAssemble();
        Console.WriteLine("[10] InternalUpdateAssemble reports " + made + ", served after the round " + J(lab.served) + ", produced " + J(lab.produced));
        OpenWindows(factory, aid);
    }

    static void OpenWindows(PlanetFactory factory, int aid)
    {
        // AddComponent runs UIRoot's Awake at once, which sets UIRoot.instance and builds UIGame
        // and its two windows, so the next line can use them.
        new GameObject("UI Root", typeof(RectTransform)).AddComponent<UIRoot>();
        UIAssemblerWindow window = UIRoot.instance.uiGame.assemblerWindow;
        window.assemblerId = aid;
        window._OnUpdate();
        Console.WriteLine("[11] assembler window, eight inputs: " + Layout(window));

        // A second assembler with three products; produced[2] is set to 5 so the third product has
        // a count to collect when its slot is clicked.
        int three = factory.AddAssembler();
        ref AssemblerComponent a = ref factory.factorySystem.assemblerPool[three];
        a.SetRecipe(3, new RecipeExecuteData { requires = new[] { 1101, 1102 }, requireCounts = new[] { 1, 1 }, products = new[] { 1201, 1202, 1203 }, timeSpend = 60 });
        a.produced[2] = 5;
        window.assemblerId = three;
        window._OnUpdate();
        Console.WriteLine("[11] assembler window, three products: " + Layout(window));

        // The first added slot that is shown, or null when Slots finds none.
        Transform slot = Slots(window).FirstOrDefault();
        if (slot == null) Console.WriteLine("[12] no extra product slot is shown, so there is none to click");
        else
        {
            // Clicks the slot's own product-icon button by invoking its onClick listeners
            // directly.
            slot.Find("product-icon").GetComponent<Button>().onClick.Invoke();
            Console.WriteLine("[12] clicked the third product's slot: package holds "
                + string.Join(", ", GameMain.mainPlayer.package.grids.Where(g => g.count > 0).Select(g => g.count + " of " + g.itemId)) + "; produced " + J(a.produced));
        }

        UILabWindow labWindow = UIRoot.instance.uiGame.labWindow;
        // _OnInit has to come first: matrixProtos, which _OnUpdate reads for every slot, is
        // assigned only there.
        labWindow._OnInit();
        labWindow._OnUpdate();
        // Each slot's position in window space as "(x, y)": rounded with F0 and with a zero z
        // dropped, then marked blank when its tip names no item.
        Console.WriteLine("[13] lab window, " + labWindow.itemButtons.Length + " slots: " + string.Join(" ", labWindow.itemButtons.Select(b =>
            labWindow.windowTrans.InverseTransformPoint(b.transform.position).ToString("F0").Replace(", 0)", ")") + (b.GetComponent<UIButton>().tips.itemId == 0 ? "blank" : ""))));
    }

    /// <summary>The window's size, the arrow group's place and each slot the plugin added, where it sits.</summary>
    static string Layout(UIAssemblerWindow w)
    {
        // Substring(12) strips the "recipeslots-" prefix, which is 12 characters long and is
        // present on every name because Slots filters with StartsWith.
        return "window " + w.windowTrans.sizeDelta.ToString("F0") + ", arrow at " + w.speedGroup.anchoredPosition.ToString("F0") + ", game's product row shown " + w.productGroup.gameObject.activeSelf
            + ", slots " + string.Join(" ", Slots(w).Select(t => t.name.Substring(12) + ((RectTransform)t).anchoredPosition.ToString("F0")));
    }

    /// <summary>The slots the plugin added to the window that are shown.</summary>
    static IEnumerable<Transform> Slots(UIAssemblerWindow w)
    {
        // Only direct children of the produce group, in child order; hidden ones and the window's
        // own children fail the filter.
        return Enumerable.Range(0, w.produceGroup.childCount).Select(w.produceGroup.GetChild).Where(t => t.gameObject.activeSelf && t.name.StartsWith("recipeslots-"));
    }

    /// <summary>
    /// Formats as "[1,2,3]"; an empty array gives "[]".
    /// </summary>
    static string J(int[] a) { return "[" + string.Join(",", a) + "]"; }
}
