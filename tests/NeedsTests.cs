using Xunit;

namespace DSPRecipeSlots.Tests
{
    public class NeedsTests : HostTest
    {
        [Theory]
        [InlineData(true, new[] { 1101, 1102, 1103, 1104, 1105, 1106, 1107, 1108 })]
        [InlineData(false, new[] { 1104, 1105, 1106, 1107, 1108, 1101 })]
        public void NeedsLoopOffKeepsSixNeedsRotatingWithTheTick(bool loop, int[] expected)
        {
            Load("[Core]\nEnableNeedsLoop = " + loop + "\n");
            var factory = new PlanetFactory(4);
            ref AssemblerComponent a = ref factory.factorySystem.assemblerPool[factory.AddAssembler()];
            ref LabComponent lab = ref factory.factorySystem.labPool[factory.AddLab()];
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
