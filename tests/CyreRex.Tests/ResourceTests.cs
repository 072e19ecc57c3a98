/*
 * Tests the mod's ResourceLoader against a temporary folder built on disk. MakeGameFolder writes a
 * JSON text, two PNG sprites, an atlas image with its JSON cut list and a bank file. Each test
 * then loads that folder under the prefix "t" and checks the sprites through Shown, which sets a
 * probe sprite and compares it with the collection lookup. One test also round-trips exported
 * atlases and saved objects through ResourceLoader.FullPathResources. Each test calls Loader.Start
 * before using a loader, and the temporary folder is deleted in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyreRex.ResourceData;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

namespace CyreRex.Tests
{
    public class ResourceTests
    {
        /// <summary>
        /// Fills a w by h texture pixel by pixel from the callback and writes it as PNG. The parent
        /// folder is created first, so a path into a sub folder such as Sub/blue.png can be
        /// written.
        /// </summary>
        static void WritePng(string file, int w, int h, Func<int, int, Color32> pixel)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var tex = new Texture2D(w, h);
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) tex.SetPixel(x, y, pixel(x, y));
            File.WriteAllBytes(file, ImageConversion.EncodeToPNG(tex));
        }

        /// <summary>A game folder's Resources/AutoProcess: a text, two sprites (one in a sub folder), an atlas with
        /// its definition and a soundbank.</summary>
        static string MakeGameFolder()
        {
            // A fresh GUID-named folder under the temp path keeps repeated runs apart; the callers
            // delete it when done.
            string dir = Path.Combine(Path.GetTempPath(), "cyrerex-res-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // TypeNameHandling.All puts $type entries into the written JSON, and the loader is
            // expected to read those back as a typed text object.
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };
            File.WriteAllText(Path.Combine(dir, "info.json"), JsonConvert.SerializeObject(new List<string> { "a", "b" }, settings));
            WritePng(Path.Combine(dir, "red.png"), 4, 4, (x, y) => new Color32(255, 0, 0, 255));
            WritePng(Path.Combine(dir, "Sub", "blue.png"), 2, 3, (x, y) => new Color32(0, 0, 255, 255));
            // The left half (x < 4) is green and the right half yellow, so the two atlas cuts
            // below cover different pixels.
            WritePng(Path.Combine(dir, "sheet.atlas.png"), 8, 8, (x, y) => x < 4 ? new Color32(0, 255, 0, 255) : new Color32(255, 255, 0, 255));
            // Each tuple is name, x, y, width, height, so "t:left" is the 4x8 left half and
            // "t:right" the 4x8 right half of the 8x8 sheet. The names already carry the "t:"
            // prefix the folder is loaded with.
            var definition = new List<Tuple<string, int, int, int, int>> { new Tuple<string, int, int, int, int>("t:left", 0, 0, 4, 8), new Tuple<string, int, int, int, int>("t:right", 4, 0, 4, 8) };
            File.WriteAllText(Path.Combine(dir, "sheet.atlas.json"), JsonConvert.SerializeObject(definition, settings));
            // The bank's bytes are not inspected; the test only checks that the load log names the
            // bank 't:snd'.
            File.WriteAllBytes(Path.Combine(dir, "snd.bnk"), new byte[] { 1, 2, 3 });
            return dir;
        }

        /// <summary>
        /// Sets a new probe sprite by name and asserts that this succeeds, using the name as the
        /// failure message. It then checks that the sprite's collection and id match what
        /// GetCollectionContainingSprite reports, and that the current definition carries the name.
        /// The definition is returned for geometry checks.
        /// </summary>
        static tk2dSpriteDefinition Shown(ResourceLoader loader, string name)
        {
            tk2dSprite sprite = new GameObject("probe").AddComponent<tk2dSprite>();
            Assert.True(loader.SetSprite(sprite, name), name);
            tk2dSpriteCollectionData collection = loader.GetCollectionContainingSprite(name, out int id);
            Assert.Same(collection, sprite.Collection);
            Assert.Equal(id, sprite.spriteId);
            Assert.Equal(name, sprite.GetCurrentSpriteDef().name);
            return sprite.GetCurrentSpriteDef();
        }

        [Fact]
        public void StartBindsTheEmbeddedIconsToTheNewItemsAndTheAmmonomicon()
        {
            // This test reads Start's log and expects no "not found" message in it.
            Loader.Start();
            Assert.DoesNotContain("not found", Loader.StartLog);
            // d100 and d100i share one icon. For each id, the item's sprite, its Ammonomicon
            // journal sprite name and an entry in the encounter icon collection must all carry the
            // full "hallowed:" path name.
            foreach (var (id, icon) in new[] { ("d100", "D100_Icon"), ("d100i", "D100_Icon"), ("shoop_da_whoop", "ShoopDaWhoop_Icon") })
            {
                string name = "hallowed:Sprites\\BindingOfIsaac\\Items\\" + icon;
                PickupObject item = Gungeon.Game.Items.Get(id);
                Assert.Equal(name, item.sprite.GetCurrentSpriteDef().name);
                Assert.Equal(name, item.encounterTrackable.journalData.AmmonomiconSprite);
                Assert.Contains(AmmonomiconController.ForceInstance.EncounterIconCollection.spriteDefinitions, d => d.name == name);
            }
        }

        [Fact]
        public void GameFolderTextsSpritesAtlasAndSoundbankAreLoaded()
        {
            Loader.Start();
            string dir = MakeGameFolder();
            try
            {
                var loader = new ResourceLoader();
                // Capture returns the log text written during the load. The prefix "t" becomes the
                // "t:" in front of each resource name, and the file extension is dropped from the
                // name.
                string log = Loader.Capture(() => loader.LoadAllAutoloadResourcesFromPath(dir, "t"));
                // info.json reads back as the same two-item list that MakeGameFolder wrote.
                Assert.Equal(new List<string> { "a", "b" }, loader.GetTextObject<List<string>>("t:info"));
                Assert.Contains("loaded bank 't:snd'", log);

                tk2dSpriteDefinition red = Shown(loader, "t:red");
                // The 4-pixel-wide red sprite is 4/16 = 0.25 units wide, which matches 16 pixels
                // per unit.
                Assert.Equal(4 / 16f, red.position1.x - red.position0.x, 4);
                // A file in a sub folder keeps its relative path in its name, joined with a
                // backslash.
                Shown(loader, "t:Sub\\blue");
                tk2dSpriteDefinition right = Shown(loader, "t:right");
                // The right cut starts at x = 4 on an 8-pixel-wide sheet, so its first UV x is 4/8
                // = 0.5 and uvs[3].x reaches the right edge at 1. Its 8-pixel height gives 8/16 =
                // 0.5 units.
                Assert.Equal(0.5f, right.uvs[0].x, 4);
                Assert.Equal(1f, right.uvs[3].x, 4);
                Assert.Equal(8 / 16f, right.position2.y - right.position0.y, 4);

                tk2dSprite sprite = new GameObject("probe").AddComponent<tk2dSprite>();
                // An unknown name fails both lookups, and the out id comes back as -1.
                Assert.False(loader.SetSprite(sprite, "t:missing"));
                Assert.Null(loader.GetCollectionContainingSprite("t:missing", out int none));
                Assert.Equal(-1, none);
                // Only t:Sub\blue starts with "t:Sub", so that sprite is chosen. A pattern with no
                // match and the invalid pattern "(" both return false instead of throwing.
                Assert.True(loader.SetSpriteRegex(sprite, "^t:Sub"));
                Assert.Equal("t:Sub\\blue", sprite.GetCurrentSpriteDef().name);
                Assert.False(loader.SetSpriteRegex(sprite, "^t:nothing"));
                Assert.False(loader.SetSpriteRegex(sprite, "("));

                // A text may name only the mod's types, primitives, strings and generic collections of them.
                File.WriteAllText(Path.Combine(dir, "other.json"), "{\"$type\": \"System.Text.StringBuilder, System.Private.CoreLib\"}");
                // A fresh loader over the same folder now meets other.json, and its StringBuilder
                // $type makes the load throw JsonSerializationException.
                Loader.Capture(() => Assert.Throws<JsonSerializationException>(() => new ResourceLoader().LoadAllAutoloadResourcesFromPath(dir, "t")));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void ExportedAtlasesLoadBackAndSavedObjectsLoadBack()
        {
            Loader.Start();
            string dir = MakeGameFolder();
            // The GUID-based name keeps this test's files apart from others in the shared export
            // folder.
            string exportName = "test-" + Guid.NewGuid().ToString("N");
            string exportDir = Path.Combine(ResourceLoader.FullPathResources, "ExportedSpriteAtlases");
            try
            {
                var loader = new ResourceLoader();
                Loader.Capture(() => loader.LoadAllAutoloadResourcesFromPath(dir, "t"));
                Loader.Capture(() => loader.ExportSpriteAtlases(exportName));
                string copy = Path.Combine(dir, "export");
                Directory.CreateDirectory(copy);
                // The exported files lie under FullPathResources, outside the temp folder. Moving
                // every file that starts with the export name into the temp folder lets them be
                // reloaded from there, and the finally block then deletes them with the folder.
                foreach (string f in Directory.GetFiles(exportDir, exportName + ".*")) File.Move(f, Path.Combine(copy, Path.GetFileName(f)));

                var reloaded = new ResourceLoader();
                // Reloading the exported files under the same prefix must log no "wrong type"
                // line.
                string log = Loader.Capture(() => reloaded.LoadAllAutoloadResourcesFromPath(copy, "t"));
                Assert.DoesNotContain("wrong type", log);
                // Each original sprite, including both atlas cuts, must come back with the same
                // UVs and the same first and last corner positions.
                foreach (string name in new[] { "t:red", "t:Sub\\blue", "t:left", "t:right" })
                {
                    tk2dSpriteDefinition before = Shown(loader, name), after = Shown(reloaded, name);
                    Assert.Equal(before.uvs, after.uvs);
                    Assert.Equal(new[] { before.position0, before.position3 }, new[] { after.position0, after.position3 });
                }

                // The object mixes a string, an int and a list, so the strict equivalence check
                // covers each kind of field.
                var data = new SaveSlot { Name = "slot", Runs = 3, Items = new List<string> { "d100" } };
                // The saved file is FullPathResources/<name>.json, which is the file deleted a few
                // lines below.
                Loader.Capture(() => ResourceLoader.SaveToFile(data, exportName));
                SaveSlot loaded = null;
                bool wasLoaded = false;
                Loader.Capture(() => loaded = ResourceLoader.LoadFromFile<SaveSlot>(exportName, out wasLoaded));
                Assert.True(wasLoaded);
                Assert.Equivalent(data, loaded, strict: true);
                File.Delete(Path.Combine(ResourceLoader.FullPathResources, exportName + ".json"));
                // With the file gone, LoadFromFile reports false through wasLoaded and returns
                // null rather than throwing.
                Loader.Capture(() => loaded = ResourceLoader.LoadFromFile<SaveSlot>(exportName, out wasLoaded));
                Assert.False(wasLoaded);
                Assert.Null(loaded);
            }
            finally { Directory.Delete(dir, true); }
        }

        public class SaveSlot { public string Name; public int Runs; public List<string> Items; }
    }
}
