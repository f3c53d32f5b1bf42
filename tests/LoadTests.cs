/*
 * Checks that the plugin loaded fully. The log must report every Harmony patch class applied, and
 * each embedded-resource reader must return usable data: textures, sprites, wav clips, cloth
 * tables, the base unit id, background music bytes and the orb mesh.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BrivaTix.Tests
{
    public class LoadTests
    {
        [Fact]
        public void EveryPatchClassApplies()
        {
            Assert.NotNull(Game.Ours);
            // Counts the types in the plugin assembly that carry HarmonyPatch, inherited
            // attributes included. The log line must report that count applied and zero failed.
            int classes = typeof(SeldarixCheats).Assembly.GetTypes().Count(t => t.GetCustomAttributes(typeof(HarmonyLib.HarmonyPatch), true).Any());
            Assert.Contains("补丁 " + classes + " 组生效，失败 0 组", Game.Log);
        }
    

        [Fact]
        public void EmbeddedResourcesLoadThroughTheirReaders()
        {
            // Each reader is checked for a concrete sign of success: a 256-pixel-wide icon, clips
            // longer than zero, three cloth and prop entries, the base id equal to DarkBodyId, and
            // a mesh with vertices and triangles.
            Assert.Equal(256, SeldarixAssets.LoadTextureAsset(SeldarixAssets.ResUnitIcon).width);
            Assert.NotNull(SeldarixAssets.LoadTextureAssetAsSprite(SeldarixAssets.ResFactionIcon));
            foreach (string wav in new[] { SeldarixAudio.ResRoar, SeldarixAudio.ResDeath })
                Assert.True(SeldarixAudio.LoadSoundAsset(wav).length > 0f);
            Assert.Equal(3, SeldarixClothes.GetClothTable().Count);
            Assert.Equal(3, SeldarixClothes.GetDarkUnitProps().Count);
            Assert.True(SeldarixClothes.TryGetUnitBaseId(out Landfall.TABS.DatabaseID body));
            Assert.Equal(Landfall.TABS.TabsGame.DarkBodyId, body.m_ID);
            Assert.NotNull(SeldarixResources.Read(SeldarixResources.ResBgmOgg));
            Assert.NotNull(SeldarixResources.Read(SeldarixResources.ResBgm));
            Mesh orb = OrbModel.Prefab().GetComponent<MeshFilter>().sharedMesh;
            Assert.NotEmpty(orb.vertices);
            Assert.NotEmpty(orb.triangles);
        }
    }
}
