/*
 * Checks which inputs a long recipe still lists as needed, for assemblers and production labs. It
 * also checks how switching the needs loop off falls back to six entries chosen by the game tick.
 */
using Xunit;

namespace DSPRecipeSlots.Tests
{
    public class NeedsTests : HostTest
    {
        [Fact]
        public void AssemblerNeedsListEveryShortInputInRecipeOrder()
        {
            var factory = new PlanetFactory(4);
            ref AssemblerComponent a = ref factory.factorySystem.assemblerPool[factory.AddAssembler()];
            a.SetRecipe(1, Recipe(8, 1201));
            Assert.Equal(8, a.needs.Length);
            a.served[1] = 2;
            a.served[2] = 1;
            // Trace: served[1] = 2 removes 1102 while served[2] = 1 keeps 1103. The rest shift
            // forward in recipe order, and the freed last slot is 0.
            a.UpdateNeeds();
            Assert.Equal(new[] { 1101, 1103, 1104, 1105, 1106, 1107, 1108, 0 }, a.needs);

            // A three-input recipe keeps a six-long array, and the satisfied input leaves a 0 in
            // its own position.
            a.SetRecipe(2, Recipe(3, 1201));
            a.served[1] = 2;
            a.UpdateNeeds();
            Assert.Equal(new[] { 1101, 0, 1103, 0, 0, 0 }, a.needs);
        }

        [Fact]
        public void ProductionLabNeedsItsLongRecipeAndReportsTheMatrixLane()
        {
            var factory = new PlanetFactory(4);
            ref LabComponent lab = ref factory.factorySystem.labPool[factory.AddLab()];
            lab.SetFunction(false, 2, Recipe(8, 6003), 0);
            Assert.Equal(8, lab.needs.Length);
            lab.served[0] = 3;
            // The lab zeroes the satisfied slot 0 in place instead of shifting the rest forward.
            lab.UpdateNeedsAssemble();
            Assert.Equal(new[] { 0, 1102, 1103, 1104, 1105, 1106, 1107, 1108 }, lab.needs);
            for (int item = 1102; item <= 1108; item++) factory.InsertInto(lab.entityId, 0, item, 1, 0, out _);
            // Once the other seven inputs arrive, a run makes one 6003 and reports lane 3.
            Assert.Equal(3u, lab.InternalUpdateAssemble());
            Assert.Equal(1, lab.produced[0]);
        }

        [Theory]
        [InlineData(true, new[] { 1101, 1102, 1103, 1104, 1105, 1106, 1107, 1108 })]
        [InlineData(false, new[] { 1104, 1105, 1106, 1107, 1108, 1101 })]
        public void NeedsLoopOffKeepsSixNeedsRotatingWithTheTick(bool loop, int[] expected)
        {
            Load("[Core]\nEnableNeedsLoop = " + loop + "\n");
            var factory = new PlanetFactory(4);
            ref AssemblerComponent a = ref factory.factorySystem.assemblerPool[factory.AddAssembler()];
            ref LabComponent lab = ref factory.factorySystem.labPool[factory.AddLab()];
            // With the loop off and tick 3, the six entries start at input 3 (1104) and wrap
            // around to 1101.
            GameMain.gameTick = 3;
            a.SetRecipe(1, Recipe(8, 1201));
            a.UpdateNeeds();
            lab.SetFunction(false, 2, Recipe(8, 6003), 0);
            lab.UpdateNeedsAssemble();
            Assert.Equal(expected, a.needs);
            Assert.Equal(expected, lab.needs);
        }
    }
}
