/*
 * Checks the lab side of the plugin after the load hook has run. It covers how the configured
 * extra matrix ids extend the shared id and point arrays, and how points follow the current tech.
 * It also covers how research labs take and spend matrices on every lane, how surpluses climb a
 * lab stack, and which lane a production lab reports.
 */
using System.IO;
using Xunit;

namespace DSPRecipeSlots.Tests
{
    public class LabTests : HostTest
    {
        /// <summary>
        /// Expected ids after loading. The configured list adds 6007 to 6010 once each behind the
        /// leading six, so the repeated 6007 and the already present 6001 add nothing, and x, the
        /// blank entry and -3 are dropped.
        /// </summary>
        static readonly int[] Extended = { 6001, 6002, 6003, 6004, 6005, 6006, 6007, 6008, 6009, 6010 };
        readonly PlanetFactory factory = new PlanetFactory(8);

        public LabTests() : base("[Lab]\nExtraMatrixIds = 6007, 6007, x, , -3, 6001, 6008,6009 ,6010\n")
        {
            // Tech 2001 draws on lanes 0 and 7 (6001 and 6008), and tech 2002 only on lane 8
            // (6009). The distinct point values make each lane's share visible in matrixPoints.
            LDB.techs.Add(new TechProto { ID = 2001, Items = new[] { 6001, 6008 }, ItemPoints = new[] { 100, 200 } });
            LDB.techs.Add(new TechProto { ID = 2002, Items = new[] { 6009 }, ItemPoints = new[] { 300 } });
            GameMain.history = new GameHistoryData { currentTech = 2001 };
        }

        [Fact]
        public void LoadingAppendsEachNewExtraMatrixOnce()
        {
            // A value set before loading must survive the array growing to ten entries.
            LabComponent.matrixPoints[0] = 5;
            VFPreload.InvokeOnLoadWorkEnded();
            Assert.Equal(Extended, LabComponent.matrixIds);
            // Both types must hold the very same array instance.
            Assert.Same(LabComponent.matrixIds, TechProto.matrixIds);
            Assert.Equal(new[] { 5, 0, 0, 0, 0, 0, 0, 0, 0, 0 }, LabComponent.matrixPoints);
        }

        [Fact]
        public void PointsFollowTheCurrentTechOnResearchTicksAndSaveLoads()
        {
            VFPreload.InvokeOnLoadWorkEnded();
            factory.factorySystem.GameTickLabResearchMode(1);
            Assert.Equal(new[] { 100, 0, 0, 0, 0, 0, 0, 200, 0, 0 }, LabComponent.matrixPoints);
            GameMain.history.currentTech = 2002;
            factory.factorySystem.GameTickLabResearchMode(2);
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 0, 0, 300, 0 }, LabComponent.matrixPoints);

            // A stream holding only tech id 2001 is enough for Import to restore that tech's
            // points.
            var save = new MemoryStream();
            new BinaryWriter(save).Write(2001);
            save.Position = 0;
            GameMain.history.Import(new BinaryReader(save));
            Assert.Equal(new[] { 100, 0, 0, 0, 0, 0, 0, 200, 0, 0 }, LabComponent.matrixPoints);
        }

        [Fact]
        public void ResearchLabsTakeEveryMatrixAndWaitForEachLaneTheTechNeeds()
        {
            VFPreload.InvokeOnLoadWorkEnded();
            FactorySystem fs = factory.factorySystem;
            int lid = factory.AddLab();
            ref LabComponent lab = ref fs.labPool[lid];
            lab.SetFunction(true, 0, null, 2001);
            fs.GameTickLabResearchMode(1);
            // A research lab asks for all ten matrices, not only the two that tech 2001 uses.
            Assert.Equal(Extended, lab.needs);

            Assert.Equal(2, factory.InsertInto(lab.entityId, 0, 6001, 2, 1, out _));
            Assert.Equal(0, factory.InsertInto(lab.entityId, 0, 1101, 1, 0, out _));
            fs.GameTickLabResearchMode(2);
            // Lane 0 holds 2 × 3600 = 7200, but lane 7, which tech 2001 also draws on, is still
            // empty, so research must not start.
            Assert.False(lab.replicating);
            Assert.Equal(7200, lab.matrixServed[0]);

            // Top byte 7 plus the pool index addresses the same lab. The inc of 1 sent with the
            // two 6001 shows up as 3600 on lane 0.
            Assert.Equal(1, factory.InsertInto(7u << 24 | (uint)lid, 0, 6008, 1, 0, out _));
            Assert.Equal((3600, 3600), (lab.matrixServed[7], lab.matrixIncServed[0]));
            fs.GameTickLabResearchMode(3);
            Assert.True(lab.replicating);
            Assert.Equal(7100, lab.matrixServed[0]);
        }

        [Fact]
        public void StackedLabsPassSurplusMatricesUpOnEveryLane()
        {
            VFPreload.InvokeOnLoadWorkEnded();
            LabComponent[] pool = factory.factorySystem.labPool;
            int bottom = factory.AddLab(), top = factory.AddLab(), other = factory.AddLab();
            pool[bottom].SetFunction(true, 0, null, 2001);
            pool[top].SetFunction(true, 0, null, 2001);
            pool[other].SetFunction(true, 0, null, 2002);
            foreach (int id in new[] { bottom, top, other }) pool[id].UpdateNeedsResearch();
            pool[bottom].matrixServed[7] = 20000;
            pool[bottom].matrixIncServed[7] = 40100;
            pool[bottom].nextLabId = top;
            // Trace: 10800 of the 20000 on lane 7 moves up, leaving 9200, and 21600 of the 40100
            // inc goes with it, leaving 18500.
            pool[bottom].UpdateOutputToNext(pool);
            Assert.Equal((9200, 18500), (pool[bottom].matrixServed[7], pool[bottom].matrixIncServed[7]));
            Assert.Equal((10800, 21600), (pool[top].matrixServed[7], pool[top].matrixIncServed[7]));

            // Tech 2002 does not draw on lane 7, so nothing passes to this lab.
            pool[bottom].nextLabId = other;
            pool[bottom].UpdateOutputToNext(pool);
            Assert.Equal((9200, 0), (pool[bottom].matrixServed[7], pool[other].matrixServed[7]));

            // Once the target's id no longer matches, UpdateOutputToNext resets nextLabId to 0.
            pool[top].id = 0;
            pool[bottom].nextLabId = top;
            pool[bottom].UpdateOutputToNext(pool);
            Assert.Equal(0, pool[bottom].nextLabId);
        }

        [Fact]
        public void ProducedMatricesReportTheirLaneUpToNine()
        {
            VFPreload.InvokeOnLoadWorkEnded();
            // 6009 at index 8 reports 9, 6010 at index 9 falls past nine and reports 0, and the
            // non-matrix 1201 reports 1.
            foreach ((int product, uint lane) in new[] { (6009, 9u), (6010, 0u), (1201, 1u) })
            {
                ref LabComponent lab = ref factory.factorySystem.labPool[factory.AddLab()];
                lab.SetFunction(false, 2, Recipe(7, product), 0);
                for (int i = 0; i < 7; i++) lab.served[i] = 1;
                Assert.Equal(lane, lab.InternalUpdateAssemble());
            }
        }
    }
}
