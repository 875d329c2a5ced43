// Stand-in for the game's factory types (Assembly-CSharp): recipes, assemblers, labs, the planet
// factory and its factory system. Not the game's code: needs, inserts and picks do the plain
// six-slot work (nothing past the sixth input, need or matrix), while a production round needs every
// input of its recipe and a research round spends every lane; written from how src/ calls it.
using System;

/// <summary>The six-slot rule of the plain game: only the first six entries of a list count.</summary>
internal static class Six
{
    internal static int IndexOf(int[] list, int item) { return list == null ? -1 : Array.IndexOf(list, item, 0, Math.Min(6, list.Length)); }

    /// <summary>No list asks for anything; otherwise the item must be among its first six.</summary>
    internal static bool Wants(int[] needs, int item) { return needs == null || IndexOf(needs, item) >= 0; }

    /// <summary>Each of the first six inputs is asked for while less than two rounds of it are served.</summary>
    internal static void AskShort(int[] needs, RecipeExecuteData d, int[] served)
    {
        for (int i = 0; i < 6; i++) needs[i] = i < d.requires.Length && served[i] < d.requireCounts[i] * 2 ? d.requires[i] : 0;
    }

    /// <summary>Moves count of stock's items out, with their share of its inc points.</summary>
    internal static int TakeInc(ref int stock, ref int inc, int count)
    {
        int part = (int)((long)inc * count / stock);
        stock -= count;
        inc -= part;
        return part;
    }
}

public class RecipeExecuteData
{
    public int[] requires, requireCounts, products;
    public int timeSpend;
}

public struct AssemblerComponent
{
    public int id, entityId, recipeId, speedOverride;
    public RecipeExecuteData recipeExecuteData;
    public int[] needs, served, incServed, produced;

    /// <summary>Six needs, one served/incServed per input, one produced per product.</summary>
    public void SetRecipe(int recipeId, RecipeExecuteData data)
    {
        this.recipeId = recipeId;
        recipeExecuteData = data;
        needs = new int[6];
        served = new int[data.requires.Length];
        incServed = new int[data.requires.Length];
        produced = new int[data.products.Length];
    }

    public void UpdateNeeds()
    {
        RecipeExecuteData d = recipeExecuteData;
        if (d == null) return;
        Six.AskShort(needs, d, served);
    }
}

public struct LabComponent
{
    public static int[] matrixIds = { 6001, 6002, 6003, 6004, 6005, 6006 };
    /// <summary>Points per research round, one per matrix lane.</summary>
    public static int[] matrixPoints = new int[6];

    public int id, entityId, recipeId, techId, nextLabId, speedOverride;
    public bool researchMode, replicating;
    public RecipeExecuteData recipeExecuteData;
    public int[] needs, served, incServed, produced, matrixServed, matrixIncServed;

    /// <summary>Research (a tech, six matrix lanes) or production (a recipe, as an assembler).</summary>
    public void SetFunction(bool researchMode, int recipeId, RecipeExecuteData data, int techId)
    {
        this.researchMode = researchMode;
        this.recipeId = recipeId;
        recipeExecuteData = data;
        this.techId = techId;
        needs = new int[6];
        matrixServed = new int[6];
        matrixIncServed = new int[6];
        served = incServed = produced = null;
        if (data == null) return;
        served = new int[data.requires.Length];
        incServed = new int[data.requires.Length];
        produced = new int[data.products.Length];
    }

    /// <summary>Each of the first six lanes asks for its matrix until ten matrices (36000) are held.</summary>
    public void UpdateNeedsResearch()
    {
        for (int i = 0; i < 6; i++) needs[i] = matrixServed[i] < 36000 ? matrixIds[i] : 0;
    }

    public void UpdateNeedsAssemble()
    {
        RecipeExecuteData d = recipeExecuteData;
        if (d == null) return;
        Six.AskShort(needs, d, served);
    }

    /// <summary>One round when each input of the recipe is served, and spent: 1, else 0.</summary>
    public uint InternalUpdateAssemble()
    {
        RecipeExecuteData d = recipeExecuteData;
        if (d == null) return 0;
        for (int i = 0; i < d.requires.Length; i++)
            if (served[i] < d.requireCounts[i]) { replicating = false; return 0; }
        for (int i = 0; i < d.requires.Length; i++) served[i] -= d.requireCounts[i];
        for (int j = 0; j < produced.Length; j++) produced[j]++;
        replicating = true;
        return 1;
    }

    /// <summary>One round when each lane of both matrixPoints and matrixServed holds its points; the points are spent.</summary>
    public uint InternalUpdateResearch()
    {
        int n = Math.Min(matrixPoints.Length, matrixServed.Length);
        for (int i = 0; i < n; i++)
            if (matrixPoints[i] > 0 && matrixServed[i] < matrixPoints[i]) { replicating = false; return 0; }
        for (int i = 0; i < n; i++) matrixServed[i] -= matrixPoints[i];
        replicating = true;
        return 1;
    }

    /// <summary>Passes one matrix (3600) up the stack on each of the first six lanes the next lab asks for, keeping two.</summary>
    public void UpdateOutputToNext(LabComponent[] labPool)
    {
        if (nextLabId <= 0 || nextLabId >= labPool.Length) return;
        ref LabComponent next = ref labPool[nextLabId];
        for (int j = 0; j < 6; j++)
        {
            if (next.needs[j] != matrixIds[j] || matrixServed[j] < 7200) continue;
            next.matrixIncServed[j] += Six.TakeInc(ref matrixServed[j], ref matrixIncServed[j], 3600);
            next.matrixServed[j] += 3600;
        }
    }
}

public struct EntityData
{
    public int id, beltId, assemblerId, labId;
}

/// <summary>The game's per-entity lock object.</summary>
public class Mutex { }

public class PlanetFactory
{
    public EntityData[] entityPool;
    public int entityCursor = 1;
    public Mutex[] entityMutexs;
    public FactorySystem factorySystem;

    public PlanetFactory(int capacity)
    {
        entityPool = new EntityData[capacity];
        entityMutexs = new Mutex[capacity];
        for (int i = 0; i < capacity; i++) entityMutexs[i] = new Mutex();
        factorySystem = new FactorySystem(capacity);
    }

    /// <summary>A new entity holding a new assembler; returns the assembler's id.</summary>
    public int AddAssembler()
    {
        int eid = entityCursor++, aid = factorySystem.assemblerCursor++;
        entityPool[eid] = new EntityData { id = eid, assemblerId = aid };
        factorySystem.assemblerPool[aid] = new AssemblerComponent { id = aid, entityId = eid };
        return aid;
    }

    /// <summary>A new entity holding a new lab; returns the lab's id.</summary>
    public int AddLab()
    {
        int eid = entityCursor++, lid = factorySystem.labCursor++;
        entityPool[eid] = new EntityData { id = eid, labId = lid };
        factorySystem.labPool[lid] = new LabComponent { id = lid, entityId = eid };
        return lid;
    }

    public int InsertInto(int entityId, int offset, int itemId, byte itemCount, byte itemInc, out byte remainInc)
    {
        remainInc = itemInc;
        if (entityId <= 0 || entityId >= entityCursor) return 0;
        return Insert(entityPool[entityId].assemblerId, entityPool[entityId].labId, itemId, itemCount, itemInc, out remainInc);
    }

    /// <summary>The top byte of ioTargetTypedId is the type (2 assembler, 7 lab), the low 24 bits the pool index.</summary>
    public int InsertInto(uint ioTargetTypedId, int offset, int itemId, byte itemCount, byte itemInc, out byte remainInc)
    {
        uint type = ioTargetTypedId >> 24;
        int index = (int)(ioTargetTypedId & 0xFFFFFF);
        return Insert(type == 2 ? index : 0, type == 7 ? index : 0, itemId, itemCount, itemInc, out remainInc);
    }

    /// <summary>One of the first six inputs, or for a research lab one of the first six matrices (3600 each).</summary>
    int Insert(int assemblerId, int labId, int itemId, byte itemCount, byte itemInc, out byte remainInc)
    {
        remainInc = itemInc;
        int[] requires, served, incServed;
        if (assemblerId > 0 && assemblerId < factorySystem.assemblerCursor)
        {
            ref AssemblerComponent a = ref factorySystem.assemblerPool[assemblerId];
            requires = a.recipeExecuteData?.requires; served = a.served; incServed = a.incServed;
        }
        else if (labId > 0 && labId < factorySystem.labCursor)
        {
            ref LabComponent lab = ref factorySystem.labPool[labId];
            if (lab.researchMode)
            {
                int lane = Six.IndexOf(LabComponent.matrixIds, itemId);
                if (lane < 0) return 0;
                lab.matrixServed[lane] += 3600 * itemCount;
                lab.matrixIncServed[lane] += 3600 * itemInc;
                remainInc = 0;
                return itemCount;
            }
            requires = lab.recipeExecuteData?.requires; served = lab.served; incServed = lab.incServed;
        }
        else return 0;
        int slot = Six.IndexOf(requires, itemId);
        if (slot < 0) return 0;
        served[slot] += itemCount;
        incServed[slot] += itemInc;
        remainInc = 0;
        return itemCount;
    }

    public int PickFrom(int entityId, int offset, int filter, int[] needs, out byte stack, out byte inc)
    {
        stack = 1; inc = 0;
        if (entityId <= 0 || entityId >= entityCursor) return 0;
        return Pick(entityPool[entityId].assemblerId, entityPool[entityId].labId, filter, needs);
    }

    public int PickFrom(uint ioTargetTypedId, int offset, int filter, int[] needs, out byte stack, out byte inc)
    {
        stack = 1; inc = 0;
        uint type = ioTargetTypedId >> 24;
        int index = (int)(ioTargetTypedId & 0xFFFFFF);
        return Pick(type == 2 ? index : 0, type == 7 ? index : 0, filter, needs);
    }

    /// <summary>One product that passes the filter and is among the first six needs.</summary>
    int Pick(int assemblerId, int labId, int filter, int[] needs)
    {
        int[] products, produced;
        if (assemblerId > 0 && assemblerId < factorySystem.assemblerCursor)
        {
            ref AssemblerComponent a = ref factorySystem.assemblerPool[assemblerId];
            products = a.recipeExecuteData?.products; produced = a.produced;
        }
        else if (labId > 0 && labId < factorySystem.labCursor)
        {
            ref LabComponent lab = ref factorySystem.labPool[labId];
            products = lab.recipeExecuteData?.products; produced = lab.produced;
        }
        else return 0;
        if (products == null) return 0;
        for (int i = 0; i < products.Length; i++)
        {
            if (produced[i] <= 0 || filter != 0 && filter != products[i] || !Six.Wants(needs, products[i])) continue;
            produced[i]--;
            return products[i];
        }
        return 0;
    }
}

public class FactorySystem
{
    public AssemblerComponent[] assemblerPool;
    public int assemblerCursor = 1;
    public LabComponent[] labPool;
    public int labCursor = 1;

    public FactorySystem(int capacity)
    {
        assemblerPool = new AssemblerComponent[capacity];
        labPool = new LabComponent[capacity];
    }

    /// <summary>
    /// Sets the first six lanes' points from the current tech, then each research lab asks for
    /// matrices, researches and passes matrices up its stack.
    /// </summary>
    public void GameTickLabResearchMode(long time)
    {
        TechProto tech = LDB.techs.Select(GameMain.history != null ? GameMain.history.currentTech : 0);
        for (int i = 0; i < 6; i++)
        {
            int k = tech == null ? -1 : Array.IndexOf(tech.Items, LabComponent.matrixIds[i]);
            LabComponent.matrixPoints[i] = k < 0 ? 0 : tech.ItemPoints[k];
        }
        for (int i = 1; i < labCursor; i++)
        {
            ref LabComponent lab = ref labPool[i];
            if (lab.id != i || !lab.researchMode) continue;
            lab.UpdateNeedsResearch();
            lab.InternalUpdateResearch();
            lab.UpdateOutputToNext(labPool);
        }
    }
}

/// <summary>Only its type is named by src/.</summary>
public class PowerSystem { }
