/*
 * Checks how items reach and leave machines whose recipes exceed the game's slot count. It covers
 * inserting into assemblers and labs, picking wanted cargo off belts, taking from storage tail
 * grids and stations, and picking products out. Every lookup matches against a whole needs array
 * instead of a fixed six entries.
 */
using System.Linq;
using Xunit;

namespace DSPRecipeSlots.Tests
{
    public class LogisticsTests : HostTest
    {
        /// <summary>
        /// Inputs of an eight-input Recipe, so index 7 is the last slot.
        /// </summary>
        static readonly int[] Needs = { 1101, 1102, 1103, 1104, 1105, 1106, 1107, 1108 };
        readonly PlanetFactory factory = new PlanetFactory(8);

        [Fact]
        public void InsertPutsAnyInputOfALongRecipeIntoItsSlotAndRefusesOthers()
        {
            int aid = factory.AddAssembler(), lid = factory.AddLab();
            ref AssemblerComponent a = ref factory.factorySystem.assemblerPool[aid];
            ref LabComponent lab = ref factory.factorySystem.labPool[lid];
            a.SetRecipe(1, Recipe(8, 1201));
            lab.SetFunction(false, 2, Recipe(8, 6003), 0);

            // 1108 is input 7: all three items go into served[7] and its inc of 2 is kept, so none
            // is handed back.
            Assert.Equal(3, factory.InsertInto(a.entityId, 0, 1108, 3, 2, out byte remainInc));
            Assert.Equal(0, remainInc);
            Assert.Equal(1, factory.InsertInto(2u << 24 | (uint)aid, 0, 1107, 1, 0, out _));
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 1, 3 }, a.served);
            Assert.Equal(2, a.incServed[7]);
            // A product is no input, so nothing is taken and the whole inc of 5 returns through
            // remainInc.
            Assert.Equal(0, factory.InsertInto(a.entityId, 0, 1201, 1, 5, out remainInc));
            Assert.Equal(5, remainInc);

            Assert.Equal(2, factory.InsertInto(lab.entityId, 0, 1108, 2, 0, out _));
            Assert.Equal(1, factory.InsertInto(7u << 24 | (uint)lid, 0, 1107, 1, 0, out _));
            Assert.Equal(0, factory.InsertInto(7u << 24 | (uint)lid, 0, 1201, 1, 0, out _));
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 1, 2 }, lab.served);

            // Packed ids pointing at pool slots where nothing was added insert nothing.
            Assert.Equal(0, factory.InsertInto(2u << 24 | 5u, 0, 1101, 1, 0, out _));
            Assert.Equal(0, factory.InsertInto(7u << 24 | 50u, 0, 1101, 1, 0, out _));
        }

        [Fact]
        public void BeltPickTakesAWantedCargoFromAnyOfItsBytesAndClearsItsBlock()
        {
            var belt = new CargoPath(100);
            belt.TryInsertItem(20, 1107, 4, 9);
            belt.updateLen = 0;
            // A pick at 25 still lands in the block of the cargo inserted at 20. The pick returns
            // its stack and inc, zeroes every byte of that block, frees the cargo and leaves
            // updateLen at 26.
            Assert.Equal(1107, belt.TryPickItem(25, 1, 0, Needs, out byte stack, out byte inc));
            Assert.Equal((4, 9), (stack, inc));
            Assert.All(belt.buffer, b => Assert.Equal(0, b));
            Assert.Equal(26, belt.updateLen);
            Assert.Equal(0, belt.cargoContainer.cargoPool[0].item);

            belt.TryInsertItem(20, 1107, 1, 0);
            // With 1107 as the filter, a pick at 16 reaches the same cargo from the other side of
            // its insert point.
            Assert.Equal(1107, belt.TryPickItem(16, 1, 1107, Needs, out _, out _));
        }

        [Fact]
        public void BeltPickStopsAtTheFirstCargoWhenItIsNotWanted()
        {
            var belt = new CargoPath(100);
            belt.TryInsertItem(20, 1201, 1, 0);
            belt.TryInsertItem(40, 1108, 1, 0);
            // Scanning from 10, the first cargo met is 1201, which Needs lacks, so the pick gives
            // up before reaching the wanted 1108 at 40.
            Assert.Equal(0, belt.TryPickItem(10, 50, 0, Needs, out _, out _));
            // From 30 the first cargo is 1108, which Needs holds, but the 1107 filter rejects it.
            Assert.Equal(0, belt.TryPickItem(30, 20, 1107, Needs, out _, out _));
            Assert.Equal(2, belt.cargoContainer.cargoPool.Count(c => c.item != 0));
        }

        [Fact]
        public void RearPickMatchesTheWholeNeedsAndReportsItsIndex()
        {
            var belt = new CargoPath(100);
            belt.TryInsertItem(94, 1201, 1, 0);
            Assert.False(belt.CanPickItemFromRear(Needs));
            // An unwanted rear cargo yields item 0 and needIdx -1.
            Assert.Equal(0, belt.TryPickItemAtRear(Needs, out int needIdx, out _, out _));
            Assert.Equal(-1, needIdx);

            belt = new CargoPath(100);
            belt.TryInsertItem(94, 1108, 2, 3);
            belt.updateLen = 0;
            Assert.True(belt.CanPickItemFromRear(Needs));
            Assert.Equal(1108, belt.TryPickItemAtRear(Needs, out needIdx, out byte stack, out byte inc));
            // 1108 matches Needs at index 7, and its stack 2 and inc 3 come back unchanged.
            Assert.Equal((7, 2, 3), (needIdx, stack, inc));
            Assert.Equal(100, belt.updateLen);
            Assert.False(belt.CanPickItemFromRear(Needs));
        }

        [Fact]
        public void StorageTakesANeededItemFromTheTailGrids()
        {
            var box = new StorageComponent(10) { bans = 2 };
            box.grids[9] = new StorageComponent.GRID { itemId = 1107, count = 5, inc = 10, filter = 1107, stackSize = 100 };
            box.grids[8] = new StorageComponent.GRID { itemId = 1107, count = 4, inc = 4, stackSize = 100 };
            box.grids[7] = new StorageComponent.GRID { itemId = 1107, count = 30, inc = 40, stackSize = 100 };
            box.grids[1] = new StorageComponent.GRID { itemId = 1201, count = 9, stackSize = 100 };
            int itemId = 0, count = 12;
            Assert.True(box.TakeTailItems(ref itemId, ref count, Needs, out int inc, false));
            // Tail first: 5 from grid 9 (inc 10), 4 from grid 8 (inc 4), and 3 from grid 7 (inc
            // 3), giving 12 items and inc 17.
            Assert.Equal((1107, 12, 10 + 4 + 3), (itemId, count, inc));
            // The filtered grid 9 keeps its item and stack size when emptied, while the unfiltered
            // grid 8 is cleared.
            Assert.Equal((1107, 0, 100), (box.grids[9].itemId, box.grids[9].count, box.grids[9].stackSize));
            Assert.Equal((0, 0), (box.grids[8].itemId, box.grids[8].stackSize));
            Assert.Equal((27, 37), (box.grids[7].count, box.grids[7].inc));

            box.grids[9].count = 5;
            itemId = 0; count = 1;
            box.TakeTailItems(ref itemId, ref count, Needs, out _, true);
            // With the last flag true, the filtered grid 9 is left alone and the one item comes
            // from grid 7, which drops from 27 to 26.
            Assert.Equal((5, 26), (box.grids[9].count, box.grids[7].count));

            itemId = 1201; count = 5;
            box.TakeTailItems(ref itemId, ref count, Needs, out _, false);
            // 1201 is not in Needs, so nothing is taken and both item and count come back as 0.
            Assert.Equal((0, 0, 9), (itemId, count, box.grids[1].count));
        }

        [Fact]
        public void StationServesARequestedItemOfTheWholeNeedsUpToWhatItHolds()
        {
            var station = new StationComponent(3);
            station.storage[1] = new StationStore { itemId = 1108, count = 50, inc = 100 };
            station.storage[2] = new StationStore { itemId = 1201, count = 50 };
            int itemId = 1108, count = 20;
            station.TakeItem(ref itemId, ref count, Needs, out int inc);
            // Inc is shared out by count: 20 of 50 items carry 100 × 20 / 50 = 40.
            Assert.Equal((1108, 20, 40), (itemId, count, inc));
            count = 80;
            station.TakeItem(ref itemId, ref count, Needs, out _);
            // Asking for 80 when 30 remain gives 30 and empties the store.
            Assert.Equal((30, 0), (count, station.storage[1].count));

            itemId = 1201; count = 10;
            station.TakeItem(ref itemId, ref count, Needs, out _);
            Assert.Equal((0, 0, 50), (itemId, count, station.storage[2].count));
        }

        [Fact]
        public void ProductPickHandsOutOneProductThatTheWholeNeedsAsksFor()
        {
            int[] wants = { 1, 2, 3, 4, 5, 6, 1201, 1202 };
            int aid = factory.AddAssembler(), lid = factory.AddLab();
            ref AssemblerComponent a = ref factory.factorySystem.assemblerPool[aid];
            a.SetRecipe(1, Recipe(8, 1201, 1202));
            a.produced[0] = 2;
            a.produced[1] = 1;
            // Filter 0 takes the first product in stock, and filter 1202 takes that one; a second
            // 1202 pick finds none left.
            Assert.Equal(1201, factory.PickFrom(a.entityId, 0, 0, wants, out _, out _));
            Assert.Equal(1202, factory.PickFrom(2u << 24 | (uint)aid, 0, 1202, wants, out _, out _));
            Assert.Equal(0, factory.PickFrom(a.entityId, 0, 1202, wants, out _, out _));
            Assert.Equal(new[] { 1, 0 }, a.produced);

            ref LabComponent lab = ref factory.factorySystem.labPool[lid];
            lab.SetFunction(false, 2, Recipe(8, 1202), 0);
            lab.produced[0] = 1;
            Assert.Equal(1202, factory.PickFrom(7u << 24 | (uint)lid, 0, 0, wants, out _, out _));

            // With both cursors pointing at this assembler, picks return nothing and leave its
            // stock unchanged.
            factory.entityCursor = a.entityId;
            factory.factorySystem.assemblerCursor = aid;
            Assert.Equal(0, factory.PickFrom(a.entityId, 0, 0, wants, out _, out _));
            Assert.Equal(0, factory.PickFrom(2u << 24 | (uint)aid, 0, 0, wants, out _, out _));
            Assert.Equal(1, a.produced[0]);
        }
    }
}
