// Stand-in for the game's logistics types (Assembly-CSharp): belts (CargoPath, CargoContainer),
// storage boxes and stations. Not the game's code: each patched method does the plain six-slot work,
// matching only the first six needs; the rest is what the example needs to load them.
using System;

public struct Cargo
{
    public int item;
    public byte stack, inc;
}

public class CargoContainer
{
    public Cargo[] cargoPool = new Cargo[16];

    public int AddCargo(int item, byte stack, byte inc)
    {
        int id = Array.FindIndex(cargoPool, c => c.item == 0);
        if (id < 0) { id = cargoPool.Length; Array.Resize(ref cargoPool, id * 2); }
        cargoPool[id] = new Cargo { item = item, stack = stack, inc = inc };
        return id;
    }

    public void RemoveCargo(int index) { cargoPool[index] = default; }
}

/// <summary>
/// A belt. Each cargo is a ten-byte block in buffer: 246, 247, 248, 249, the header 250, the cargo id
/// as four base-100 digits (lowest first, each plus one), then 255.
/// </summary>
public class CargoPath
{
    public byte[] buffer;
    public CargoContainer cargoContainer = new CargoContainer();
    public int bufferLength;
    /// <summary>One past the last buffer byte changed since the belt's last update.</summary>
    public int updateLen;

    public CargoPath(int length)
    {
        buffer = new byte[length];
        bufferLength = length;
    }

    /// <summary>Puts a cargo with its header at index; false when the block does not fit in free space.</summary>
    public bool TryInsertItem(int index, int itemId, byte stack, byte inc)
    {
        if (index < 4 || index + 5 >= bufferLength || Array.FindIndex(buffer, index - 4, 10, b => b != 0) >= 0) return false;
        int id = cargoContainer.AddCargo(itemId, stack, inc);
        for (int k = 0; k < 5; k++) buffer[index - 4 + k] = (byte)(246 + k);
        for (int k = 0; k < 4; k++, id /= 100) buffer[index + 1 + k] = (byte)(id % 100 + 1);
        buffer[index + 5] = 255;
        updateLen = Math.Max(updateLen, index + 6);
        return true;
    }

    /// <summary>The first cargo header in the window, taken when it passes the filter and the first six needs.</summary>
    public int TryPickItem(int index, int length, int filter, int[] needs, out byte stack, out byte inc)
    {
        stack = 1; inc = 0;
        for (int i = Math.Max(0, index); i < Math.Min(index + length, bufferLength); i++)
        {
            if (buffer[i] != 250) continue;
            Cargo c = cargoContainer.cargoPool[CargoIdAt(i)];
            if ((filter != 0 && c.item != filter) || !Six.Wants(needs, c.item)) return 0;
            stack = c.stack; inc = c.inc;
            Take(i);
            return c.item;
        }
        return 0;
    }

    /// <summary>The cargo at the belt's end, when it is among the first six needs; needIdx is its place there.</summary>
    public int TryPickItemAtRear(int[] needs, out int needIdx, out byte stack, out byte inc)
    {
        needIdx = -1; stack = 1; inc = 0;
        int pos = bufferLength - 6;
        if (buffer[pos] != 250) return 0;
        Cargo c = cargoContainer.cargoPool[CargoIdAt(pos)];
        needIdx = Six.IndexOf(needs, c.item);
        if (needIdx < 0) return 0;
        stack = c.stack; inc = c.inc;
        Take(pos);
        return c.item;
    }

    public bool CanPickItemFromRear(int[] needs)
    {
        int pos = bufferLength - 6;
        return buffer[pos] == 250 && Six.IndexOf(needs, cargoContainer.cargoPool[CargoIdAt(pos)].item) >= 0;
    }

    int CargoIdAt(int header)
    {
        int id = 0;
        for (int k = 3; k >= 0; k--) id = id * 100 + buffer[header + 1 + k] - 1;
        return id;
    }

    void Take(int header)
    {
        cargoContainer.RemoveCargo(CargoIdAt(header));
        Array.Clear(buffer, header - 4, 10);
        updateLen = Math.Max(updateLen, header + 6);
    }
}

public class StorageComponent
{
    public struct GRID
    {
        public int itemId, filter, count, inc, stackSize;
    }

    const int StackSize = 100;

    public GRID[] grids;
    public int size, bans;
    /// <summary>The item last found with no room, -1 for none.</summary>
    public int lastFullItem = -1;
    public event Action onStorageChange;

    public StorageComponent(int size)
    {
        this.size = size;
        grids = new GRID[size];
    }

    public void NotifyStorageChange() { onStorageChange?.Invoke(); }

    /// <summary>Fills grids holding the item, or empty ones its filter allows, front to back; returns the count added.</summary>
    public int AddItem(int itemId, int count, int inc)
    {
        int added = 0;
        for (int i = 0; i < size && added < count; i++)
        {
            ref GRID g = ref grids[i];
            if (g.count > 0 ? g.itemId != itemId : g.filter != 0 && g.filter != itemId) continue;
            g.itemId = itemId;
            if (g.stackSize == 0) g.stackSize = StackSize;
            int n = Math.Min(count - added, g.stackSize - g.count);
            g.inc += (int)((long)inc * (added + n) / count - (long)inc * added / count);
            g.count += n;
            added += n;
        }
        if (added < count) lastFullItem = itemId;
        if (added > 0) NotifyStorageChange();
        return added;
    }

    /// <summary>Takes up to count of one item among the first six needs, from the last grid back (with useBan, the banned last grids are skipped).</summary>
    public bool TakeTailItems(ref int itemId, ref int count, int[] needs, out int inc, bool useBan)
    {
        inc = 0;
        int want = count;
        count = 0;
        for (int i = (useBan ? size - bans : size) - 1; i >= 0 && count < want; i--)
        {
            ref GRID g = ref grids[i];
            if (g.count == 0 || (itemId != 0 && g.itemId != itemId) || !Six.Wants(needs, g.itemId)) continue;
            itemId = g.itemId;
            int n = Math.Min(want - count, g.count);
            inc += Six.TakeInc(ref g.count, ref g.inc, n);
            count += n;
            if (g.count == 0) { g.itemId = g.filter; g.inc = 0; }
        }
        if (count == 0) { itemId = 0; return false; }
        NotifyStorageChange();
        return true;
    }
}

public struct StationStore
{
    public int itemId, count, inc;
}

public class StationComponent
{
    public StationStore[] storage;

    public StationComponent(int slots) { storage = new StationStore[slots]; }

    /// <summary>Takes up to _count of _itemId when it is among the first six needs, else nothing.</summary>
    public void TakeItem(ref int _itemId, ref int _count, int[] _needs, out int _inc)
    {
        _inc = 0;
        if (_itemId > 0 && _count > 0 && Six.Wants(_needs, _itemId))
        {
            for (int i = 0; i < storage.Length; i++)
            {
                if (storage[i].itemId != _itemId || storage[i].count <= 0) continue;
                _count = Math.Min(_count, storage[i].count);
                _inc = Six.TakeInc(ref storage[i].count, ref storage[i].inc, _count);
                return;
            }
        }
        _itemId = 0;
        _count = 0;
    }
}
