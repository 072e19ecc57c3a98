/*
 * Loads mod resources (JSON texts, PNG sprites, sprite atlases and sound banks) from an assembly's
 * embedded resources under Resources/AutoProcess or from a directory tree. Each resource is keyed
 * as "prefix:relative path" without its extension. Texts are deserialized with embedded type names
 * through a restricted binder and stored in BoundTexts. Sprite loading reads atlas definitions
 * back out of BoundTexts, so texts must be loaded first, as both public entry points do. Sprites
 * are cut from ready atlas textures or packed into shared pages, and each page becomes one tk2d
 * sprite collection whose sprites are registered in BoundSprites for lookup. Static helpers save
 * and load JSON under the game's Resources folder.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Reflection;
using UnityEngine;
using CyreRex.Utilities.SpriteHelpers;
using CyreRex.Utilities;
using Newtonsoft.Json;

namespace CyreRex.ResourceData {
	public class ResourceLoader {
		/// <summary>
		/// File extensions without the dot; the Dot variants are the suffixes that name matching
		/// strips from the end of a resource name.
		/// </summary>
		public static readonly string SoundbankExtension = "bnk";
		public static readonly string SoundbankExtensionDot = "." + SoundbankExtension;

		public static readonly string SpriteExtension = "png";
		public static readonly string SpriteExtensionDot = "." + SpriteExtension;

		public static readonly string SpriteAtlasExtensionTag = "atlas";
		public static readonly string SpriteAtlasExtensionTagDot = ".atlas";
		/// <summary>
		/// Evaluates to "atlas.png", so an atlas texture is named like "items.atlas.png", and its
		/// definition text "items.atlas.json" gets the same "prefix:items.atlas" key once each
		/// suffix is stripped.
		/// </summary>
		public static readonly string SpriteAtlasExtension = SpriteAtlasExtensionTag + SpriteExtensionDot;
		public static readonly string SpriteAtlasExtensionDot = "." + SpriteAtlasExtension;

		public static readonly string TextExtension = "json";
		public static readonly string TextExtensionDot = "." + TextExtension;

		public static readonly string ResourcesDirectoryName = "Resources";
		public static readonly string AutoprocessDirectoryName = "AutoProcess";
		/// <summary>
		/// "Resources" joined to "AutoProcess" with the platform separator; an embedded resource
		/// name must begin with exactly this, after separator normalization, to be autoloaded.
		/// </summary>
		public static readonly string ResourcesAutoprocessDirectoryName = Path.Combine(ResourcesDirectoryName, AutoprocessDirectoryName);

		/// <summary>
		/// The parent of Unity's data folder; Resources sits beside it, and SaveToFile,
		/// LoadFromFile and ExportSpriteAtlases resolve their file names against that Resources
		/// folder.
		/// </summary>
		public static readonly string FullPathGame = Path.Combine(UnityEngine.Application.dataPath, "..");
		public static readonly string FullPathResources = Path.Combine(FullPathGame, ResourcesDirectoryName);
		public static readonly string FullPathAutoprocess = Path.Combine(FullPathResources, AutoprocessDirectoryName);

		//-------

		//
		// Soundbanks
		//

		private void LoadAllAutoloadSoundbanksFromAssembly(Assembly assembly, string prefix) {
			// Prefix validation is repeated in every autoload method because each one may be
			// called on its own; the trimmed prefix becomes the part of every key before the
			// colon.
			if (assembly == null) throw new ArgumentNullException("assembly", "Assembly cannot be null.");
			if (prefix == null) throw new ArgumentNullException("prefix", "Prefix name cannot be null.");
			prefix = prefix.Trim(); if (prefix == "") throw new ArgumentException("Prefix name cannot be an empty (or whitespace only) string.", "prefix");

			// Worked example: a resource "Resources/AutoProcess/sfx/hit.bnk" with prefix "mod"
			// loses the directory prefix, the ".bnk" suffix and the leading separator, giving
			// "mod:sfx/hit" ("mod:sfx\hit" where the separator is a backslash).
			List<string> resourceList = new List<string>(assembly.GetManifestResourceNames());
			for (int i = 0; i < resourceList.Count; i++) {
				string fullName = resourceList[i];
				string res = fullName;
				// Both slash kinds are mapped to the platform separator so the prefix test below
				// matches names written with either style.
				res = res.Replace('/', Path.DirectorySeparatorChar);
				res = res.Replace('\\', Path.DirectorySeparatorChar);
				// Only names that start with the autoprocess directory are considered; IndexOf
				// must be exactly 0, so a match in the middle of a name is ignored.
				if (res.IndexOf(ResourcesAutoprocessDirectoryName) != 0) continue;
				res = res.Substring(res.IndexOf(ResourcesAutoprocessDirectoryName) + ResourcesAutoprocessDirectoryName.Length);
				// Keeps only names that end in ".bnk": the last occurrence of the suffix has to
				// sit right at the end.
				if (res.LastIndexOf(SoundbankExtensionDot) != res.Length - SoundbankExtensionDot.Length) continue;
				res = res.Substring(0, res.Length - SoundbankExtensionDot.Length);
				if (res.IndexOf(Path.DirectorySeparatorChar) == 0) res = res.Substring(1);
				res = prefix + ":" + res;

				Console.WriteLine(@"ResourceLoader.LoadAllAutoloadSoundbanksFromAssembly(): Soundbank found, attempting to autoload: name='" + res + @"' resource='" + fullName + @"'");
				// The name built above becomes the bank name handed to the sound engine; the
				// stream is disposed once the bank bytes have been copied out.
				using (Stream stream = assembly.GetManifestResourceStream(fullName)) {
					LoadSoundbankFromStream(stream, res);
				}
			}
		}

		/// <summary>
		/// Directory counterpart of the assembly loader: keys come from each file's path relative
		/// to the given directory, so with path "mods/m" and prefix "m", "mods/m/sfx/hit.bnk"
		/// becomes "m:sfx/hit" with platform separators.
		/// </summary>
		private void LoadAllAutoloadSoundbanksFromPath(string path, string prefix) {
			if (path == null) throw new ArgumentNullException("path", "Path cannot be null.");
			if (prefix == null) throw new ArgumentNullException("prefix", "Prefix name cannot be null.");
			prefix = prefix.Trim(); if (prefix == "") throw new ArgumentException("Prefix name cannot be an empty (or whitespace only) string.", "prefix");

			path = path.Replace('/', Path.DirectorySeparatorChar);
			path = path.Replace('\\', Path.DirectorySeparatorChar);
			// A missing directory is not an error; the method logs and loads nothing.
			if (!Directory.Exists(path)) {
				Console.WriteLine("ResourceLoader.LoadAllAutoloadSoundbanksFromPath(): No autoload directory in path, not autoloading anything. Path='" + path + "'.");
				return;
			}
			
			List<string> fileList = new List<string>(Directory.GetFiles(path, "*" + SoundbankExtensionDot, SearchOption.AllDirectories));
			for (int i = 0; i < fileList.Count; i++) {
				string file = fileList[i];
				string res = file;
				res = res.Replace('/', Path.DirectorySeparatorChar);
				res = res.Replace('\\', Path.DirectorySeparatorChar);
				// Cuts everything up to the end of the normalized root path; GetFiles returns
				// paths that begin with the path it was given, so the remainder starts at the
				// separator after the root.
				res = res.Substring(res.IndexOf(path) + path.Length);
				res = res.Substring(0, res.Length - SoundbankExtensionDot.Length);
				if (res.IndexOf(Path.DirectorySeparatorChar) == 0) res = res.Substring(1);
				res = prefix + ":" + res;

				Console.WriteLine(@"ResourceLoader.LoadAllAutoloadSoundbanksFromAssembly(): Soundbank found, attempting to autoload: name='" + res + @"' file='" + file + @"'");
				using (FileStream stream = File.OpenRead(file)) {
					LoadSoundbankFromStream(stream, res);
				}
			}
		}

		/// <summary>
		/// Reads the whole stream into memory and copies the bytes into an unmanaged block, because
		/// the engine call takes a pointer and a length rather than a managed array.
		/// </summary>
		private void LoadSoundbankFromStream(Stream stream, string name) {
			//https://www.audiokinetic.com/library/edge/?source=SDK&id=namespaceak_1_1_sound_engine_ae7e4a5ec60f1ccf9cf84211a7f53bccf.html#ae7e4a5ec60f1ccf9cf84211a7f53bcc
			//https://www.audiokinetic.com/library/edge/?source=SDK&id=struct__a_k_b_a_n_k___l_o_a_d___s_e_t_t_i_n_g_s.html

			byte[] bytes = OtherUtilities.StreamToByteArray(stream);
			IntPtr bankPointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Length); //make sure to relase after

			try {
				System.Runtime.InteropServices.Marshal.Copy(bytes, 0, bankPointer, bytes.Length);

				// Loads the bank undecoded and as not language specific under the given name; the
				// returned bank id is not kept, and the result code is only logged, so a failed
				// load does not throw.
				AKRESULT result = AkSoundEngine.LoadAndDecodeBankFromMemory(bankPointer, (uint)bytes.Length, decode: false, name, is_language_specific: false, out uint bankid);
				Console.WriteLine(string.Format("Result of soundbank load: {0}.", result));
			} finally {
				System.Runtime.InteropServices.Marshal.FreeHGlobal(bankPointer); //Must be deallocated here after aksoundengine is done with it, don't do so in ReleaseBinding or anything else
			}
		}

		//
		// Loading sprites
		//

		/// <summary>
		/// Gets the bound sprites and their respective data.
		/// </summary>
		private class SpriteData {
			/// <summary>
			/// The key this sprite is bound under in BoundSprites and the name it is given inside
			/// its tk2d collection.
			/// </summary>
			public string SpriteName;
			/// <summary>
			/// Where the sprite came from; used only in log messages.
			/// </summary>
			public string ResourceName;
			public CyreRex.Utilities.SpriteHelpers.RuntimeAtlasSegmentExtended AtlasSegment = null;
			public CyreRex.Utilities.SpriteHelpers.RuntimeAtlasPageExtended AtlasPage = null;
			public tk2dSpriteCollectionData SpriteCollection = null;
			/// <summary>
			/// Stays -1 until the sprite has been placed in a collection.
			/// </summary>
			public int SpriteIdInCollection = -1;

			public SpriteData(string name, string path) {
				// Directory separators in the key are turned into backslashes, so on a platform
				// using '/' the name "mod:ui/icon" becomes "mod:ui\icon". Names from the atlas
				// constructor below are not converted.
				SpriteName = name.Replace(Path.DirectorySeparatorChar, '\\');
				ResourceName = path;
			}
			public SpriteData(string name, RuntimeAtlasSegmentExtended segment, RuntimeAtlasPageExtended page) {
				SpriteName = name;
				ResourceName = name;
				AtlasSegment = segment;
				AtlasPage = page;
			}
			public void SetAtlasInfo(RuntimeAtlasSegmentExtended segment, RuntimeAtlasPageExtended page) {
				AtlasSegment = segment;
				AtlasPage = page;
			}

			public void SetCollectionInfo(tk2dSpriteCollectionData collection) {
				SpriteCollection = collection;
				// The sprite's id is looked up by SpriteName, so this must run after the
				// collection has been built with that name.
				SpriteIdInCollection = collection.GetSpriteIdByName(SpriteName);
			}
		}
		/// <summary>
		/// Sprites that have been bound, keyed by SpriteName; BindSprites keeps the first sprite
		/// under a name and skips later duplicates.
		/// </summary>
		private Dictionary<string, SpriteData> BoundSprites = new Dictionary<string, SpriteData>();
		/// <summary>
		/// Deserialized text objects keyed "prefix:relative path" without ".json"; atlas
		/// definitions are read from here by GetAtlasDefinition.
		/// </summary>
		private readonly Dictionary<string, object> BoundTexts = new Dictionary<string, object>();

		public bool SetSprite(tk2dBaseSprite sprite, string name) {
			// Exact key lookup; on a miss the sprite is left unchanged and false is returned.
			if (BoundSprites.TryGetValue(name, out SpriteData data)) {
				sprite.SetSprite(data.SpriteCollection, data.SpriteIdInCollection);
				return true;
			} else {
				Console.WriteLine("ResourceLoader.SetSprite(): Sprite name not found in resource loader! Name='" + name + "'");
				return false;
			}
		}

		/// <summary>
		/// Note: This matching pattern is case-sensitive. You will need to escape special characters.
		/// https://docs.microsoft.com/en-us/dotnet/standard/base-types/regular-expression-language-quick-reference
		/// </summary>
		public bool SetSpriteRegex(tk2dBaseSprite sprite, string pattern) {
			// Returns after the first key that matches, in the dictionary's enumeration order,
			// which is not specified, so a pattern that matches several sprites may pick any one
			// of them. An invalid pattern throws inside IsMatch and is caught below; with no bound
			// sprites the pattern is never evaluated and false is returned.
			try {
				foreach (var entry in BoundSprites) {
					if (Regex.IsMatch(entry.Key, pattern)) {
						SpriteData data = entry.Value;
						sprite.SetSprite(data.SpriteCollection, data.SpriteIdInCollection);
						return true;
					}
				}
			} catch (Exception e) {
				Console.WriteLine("ResourceLoader.SetSpriteRegex(): Bad regex expression! Pattern='" + pattern + "'"); Console.WriteLine(e.ToString());
				return false;
			}
			Console.WriteLine("ResourceLoader.SetSpriteRegex(): Sprite name not found in resource loader! Pattern='" + pattern + "'");
			return false;
		}

		/// <summary>
		/// You should call this again if a level has been changed.
		/// </summary>
		public tk2dSpriteCollectionData GetCollectionContainingSprite(string name, out int spriteId) {
			// Linear scan comparing SpriteName; when nothing matches, the result is null and
			// spriteId stays -1.
			spriteId = -1;
			foreach (var entry in BoundSprites) {
				if (entry.Value.SpriteName == name) {
					spriteId = entry.Value.SpriteIdInCollection;
					return entry.Value.SpriteCollection;
				}
			}
			return null;
		}

		//Begin loading sprites

		private List<SpriteData> LoadExistingAtlas(Stream stream, List<Tuple<string, int, int, int, int>> list) {
			// Cuts a ready-made atlas texture into segments using the rectangles from its
			// definition. The texture starts at 1x1 because LoadImage resizes it to the image.
			Texture2D texture = new Texture2D(1, 1);
			bool wasExitedRegularly = false;
			try {
				ImageConversion.LoadImage(texture, OtherUtilities.StreamToByteArray(stream));
				texture.filterMode = FilterMode.Point;

				RuntimeAtlasPageExtended page = new RuntimeAtlasPageExtended(texture);
				List<SpriteData> ret = LoadAtlasSegments(page, list);
				// On success the texture is kept because the new page and its segments refer to
				// it; only an exception before this point destroys it.
				wasExitedRegularly = true;
				return ret;
			} finally {
				if (!wasExitedRegularly) UnityEngine.Object.Destroy(texture);
			}
		}

		/// <summary>
		/// Each definition entry is read as (name, x, y, width, height) in page pixels. The
		/// rectangle and segment are added to the page so the page knows all of its segments, and
		/// each sprite takes the name from the definition unchanged.
		/// </summary>
		private static List<SpriteData> LoadAtlasSegments(RuntimeAtlasPageExtended page, List<Tuple<string, int, int, int, int>> list) {
			List<SpriteData> ret = new List<SpriteData>(list.Count);
			foreach (Tuple<string, int, int, int, int> entry in list) {
				string name = entry.Item1;
				int x = entry.Item2, y = entry.Item3, width = entry.Item4, height = entry.Item5;

				Rect rect = new Rect(x, y, width, height);
				RuntimeAtlasSegmentExtended segment = new RuntimeAtlasSegmentExtended(page, x, y, width, height);
				page.Rects.Add(rect);
				page.Segments.Add(segment);

				ret.Add(new SpriteData(name, segment, page));
			}
			return ret;
		}

		private List<Tuple<string, int, int, int, int>> GetAtlasDefinition(string atlasName) {
			// Returns null when no text was loaded under the name, when the stored value is null,
			// or when it is not a list of (name, x, y, width, height) tuples; only the last two
			// cases are logged.
			if (!BoundTexts.ContainsKey(atlasName)) return null;
			object json = BoundTexts[atlasName];
			if (json == null) {
				Console.WriteLine("ResourceLoader.GetAtlasDefinition(): Sprite atlas definition is null! There may have been a problem with loading the text resource. resource='" + atlasName + "'"); return null;
			}
			else if (!(json is List<Tuple<string, int, int, int, int>>)) {
				Console.WriteLine("ResourceLoader.GetAtlasDefinition(): Sprite atlas definition is of the wrong type! Should be " + typeof(List<Tuple<string, int, int, int, int>>) + ", is actually " + json.GetType() + ". resource='" + atlasName + "'");  return null;
			} else return (List<Tuple<string, int, int, int, int>>)json;
		}

		private void LoadAllAutoloadSpritesFromAssembly(Assembly assembly, string prefix, int textureSize) {
			if (assembly == null) throw new ArgumentNullException("assembly", "Assembly cannot be null.");
			if (prefix == null) throw new ArgumentNullException("prefix", "Prefix name cannot be null.");
			prefix = prefix.Trim(); if (prefix == "") throw new ArgumentException("Prefix name cannot be an empty (or whitespace only) string.", "prefix");
			// Negative sizes are clamped to 0 and the value is used for both the width and the
			// height of packer pages.
			if (textureSize < 0) textureSize = 0;

			RuntimeAtlasPackerExtended packer = new RuntimeAtlasPackerExtended(textureSize, textureSize, TextureFormat.ARGB32, 2);
			List<SpriteData> boundSpriteData = new List<SpriteData>();

			// A copy of the resource names, so that entries handled by the atlas pass can be
			// removed before the packing pass runs.
			List<string> resourceList = new List<string>(assembly.GetManifestResourceNames());

			//first, check for autoload-atlases
			for (int i = 0; i < resourceList.Count; i++) {
				string fullName = resourceList[i];
				string res = fullName;
				res = res.Replace('/', Path.DirectorySeparatorChar);
				res = res.Replace('\\', Path.DirectorySeparatorChar);
				if (res.IndexOf(ResourcesAutoprocessDirectoryName) != 0) continue;
				res = res.Substring(res.IndexOf(ResourcesAutoprocessDirectoryName) + ResourcesAutoprocessDirectoryName.Length);
				// Only ".atlas.png" resources are atlas candidates here. Just ".png" is stripped,
				// so "items.atlas.png" keys as "prefix:items.atlas", the key that
				// "items.atlas.json" was loaded under.
				if (res.LastIndexOf(SpriteAtlasExtensionDot) != res.Length - SpriteAtlasExtensionDot.Length) continue;
				res = res.Substring(0, res.Length - SpriteExtensionDot.Length);
				if (res.IndexOf(Path.DirectorySeparatorChar) == 0) res = res.Substring(1);
				res = prefix + ":" + res;

				//for each atlass texture, we try to load the sibling list of dimensions and names for creating RuntimeAtlasSegment objects
				if (GetAtlasDefinition(res) is List<Tuple<string, int, int, int, int>> list) {
					Console.WriteLine(@"ResourceLoader.LoadAllAutoloadSpritesFromAssembly(): Atlas found, attempting to autoload: name='" + res + @"' resource='" + fullName + @"'");
					using (Stream stream = assembly.GetManifestResourceStream(fullName)) {
						List<SpriteData> loaded = LoadExistingAtlas(stream, list);
						foreach (SpriteData data in loaded) {
							data.ResourceName = fullName;
							boundSpriteData.Add(data);
						}
						// Removing the handled name and stepping i back keeps the loop from
						// skipping the next name and stops the second pass from packing the atlas
						// texture again.
						resourceList.RemoveAt(i);
						i--;
					}
				}
			}

			//second, pack sprites into the appropriate atlases
			for (int i = 0; i < resourceList.Count; i++) {
				string fullName = resourceList[i];
				string res = fullName;
				res = res.Replace('/', Path.DirectorySeparatorChar);
				res = res.Replace('\\', Path.DirectorySeparatorChar);
				if (res.IndexOf(ResourcesAutoprocessDirectoryName) != 0) continue;
				res = res.Substring(res.IndexOf(ResourcesAutoprocessDirectoryName) + ResourcesAutoprocessDirectoryName.Length);
				// Every remaining ".png" name is packed individually, each under its own key with
				// the ".png" suffix stripped.
				if (res.LastIndexOf(SpriteExtensionDot) != res.Length - SpriteExtensionDot.Length) continue;
				res = res.Substring(0, res.Length - SpriteExtensionDot.Length);
				if (res.IndexOf(Path.DirectorySeparatorChar) == 0) res = res.Substring(1);
				res = prefix + ":" + res;

				using (Stream stream = assembly.GetManifestResourceStream(fullName)) {
					//now pack it into the texture.
					boundSpriteData.Add(PackStream(packer, stream, new SpriteData(res, fullName)));
					resourceList.RemoveAt(i);
					i--;
				}
			}
			
			// All sprites are packed before the pages are applied and turned into collections.
			packer.Apply();
			BindSprites(boundSpriteData);
		}

		/// <summary>
		/// Same two passes as the assembly version, over files: atlas textures found by
		/// "*.atlas.png" are matched with their definitions first, then all remaining ".png" files
		/// are packed.
		/// </summary>
		private void LoadAllAutoloadSpritesFromPath(string path, string prefix, int textureSize) {
			if (path == null) throw new ArgumentNullException("path", "Path cannot be null.");
			if (prefix == null) throw new ArgumentNullException("prefix", "Prefix name cannot be null.");
			prefix = prefix.Trim(); if (prefix == "") throw new ArgumentException("Prefix name cannot be an empty (or whitespace only) string.", "prefix");

			path = path.Replace('/', Path.DirectorySeparatorChar);
			path = path.Replace('\\', Path.DirectorySeparatorChar);
			if (!Directory.Exists(path)) {
				Console.WriteLine("ResourceLoader.LoadAllAutoloadSpritesFromPath(): No autoload directory in path, not autoloading anything. Path='" + path + "'.");
				return;
			}
			if (textureSize < 0) textureSize = 0;

			RuntimeAtlasPackerExtended packer = new RuntimeAtlasPackerExtended(textureSize, textureSize, TextureFormat.ARGB32, 2);
			List<SpriteData> boundSpriteData = new List<SpriteData>();

			List<string> fileListAtlasText = new List<string>(Directory.GetFiles(path, "*" + SpriteAtlasExtensionDot, SearchOption.AllDirectories));
			// The "*.png" search also returns the atlas textures, so each atlas handled in the
			// first pass is removed from this list as well.
			List<string> fileListSpriteText = new List<string>(Directory.GetFiles(path, "*" + SpriteExtensionDot, SearchOption.AllDirectories));

			//first, check for autoload-atlases
			for (int i = 0; i < fileListAtlasText.Count; i++) {
				string file = fileListAtlasText[i];
				string res = file;
				res = res.Replace('/', Path.DirectorySeparatorChar);
				res = res.Replace('\\', Path.DirectorySeparatorChar);
				res = res.Substring(res.IndexOf(path) + path.Length);
				// Strips only ".png", leaving ".atlas" on the key so it matches the definition
				// text's key.
				res = res.Substring(0, res.Length - SpriteExtensionDot.Length);
				if (res.IndexOf(Path.DirectorySeparatorChar) == 0) res = res.Substring(1);
				res = prefix + ":" + res;

				//for each atlass texture, we try to load the sibling list of dimensions and names for creating RuntimeAtlasSegment objects
				if (GetAtlasDefinition(res) is List<Tuple<string, int, int, int, int>> list) {
					Console.WriteLine(@"ResourceLoader.LoadAllAutoloadSpritesFromPath(): Atlas found, attempting to autoload: name='" + res + @"' resource='" + file + @"'");
					using (FileStream stream = File.OpenRead(file)) {
						List<SpriteData> loaded = LoadExistingAtlas(stream, list);
						foreach (SpriteData data in loaded) {
							data.ResourceName = file;
							boundSpriteData.Add(data);
						}
						fileListAtlasText.RemoveAt(i);
						fileListSpriteText.Remove(file);
						i--;
					}
				}
			}

			//second, pack sprites into the appropriate atlases
			for (int i = 0; i < fileListSpriteText.Count; i++) {
				string file = fileListSpriteText[i];
				string res = file;
				res = res.Replace('/', Path.DirectorySeparatorChar);
				res = res.Replace('\\', Path.DirectorySeparatorChar);
				res = res.Substring(res.IndexOf(path) + path.Length);
				res = res.Substring(0, res.Length - SpriteExtensionDot.Length);
				if (res.IndexOf(Path.DirectorySeparatorChar) == 0) res = res.Substring(1);
				res = prefix + ":" + res;

				using (FileStream stream = File.OpenRead(file)) {
					//now pack it into the texture.
					boundSpriteData.Add(PackStream(packer, stream, new SpriteData(res, file)));
					fileListSpriteText.RemoveAt(i);
					i--;
				}
			}

			BindSprites(boundSpriteData);
		}

		/// <summary>
		/// Decodes the image into a temporary texture and copies it into the packer under the
		/// sprite's name. The resulting segment and the page that holds it are stored on the data,
		/// which BindSprites later needs in order to group sprites by page.
		/// </summary>
		private SpriteData PackStream(RuntimeAtlasPackerExtended packer, Stream stream, SpriteData data) {
			Texture2D texture = new Texture2D(1, 1);
			try {
				ImageConversion.LoadImage(texture, OtherUtilities.StreamToByteArray(stream));
				texture.filterMode = FilterMode.Point;

				RuntimeAtlasSegmentExtended segment = packer.Pack(texture, data.SpriteName, true);
				RuntimeAtlasPageExtended page = packer.GetPageFromSegment(segment);
				data.SetAtlasInfo(segment, page);
				return data;
			} finally {
				UnityEngine.Object.Destroy(texture); //after using the texture, we dont need this texture anymore as the data is has been unpacked to the buffer!
			}
		}

		/// <summary>
		/// Each pass of the outer loop takes the page of the last remaining sprite, moves every
		/// sprite on that page out of the list, and builds one tk2d collection from them. Passes
		/// repeat until the list is empty, so each page yields exactly one collection.
		/// </summary>
		private void BindSprites(List<SpriteData> spriteData) {
			while (spriteData.Count > 0) {

				RuntimeAtlasPageExtended page = null;
				List<SpriteData> pageSprites = null;
				List<string> atlasSegmentNames = null;
				List<Rect> atlasSegmentRects = null;
				List<Vector2> atlasSegmentAnchors = null;
				Vector2 texDimensions = Vector2.zero;
				// Every collection is created at 16 pixels per meter.
				tk2dSpriteCollectionSize spriteCollectionSize = tk2dSpriteCollectionSize.PixelsPerMeter(16f);
				tk2dSpriteCollectionData collection;

				for (int i = spriteData.Count - 1; i >= 0; i--) {
					SpriteData entry = spriteData[i];

					// A sprite without a page cannot be placed in any collection, so it is logged
					// and dropped from the list.
					if (entry.AtlasPage == null) {
						Console.WriteLine("ResourceLoader.BindSprites(): Error! A SpriteData has no assigned page! name='" + entry.SpriteName + @"' resource='" + entry.ResourceName + @"'");
						spriteData.RemoveAt(i);
						continue;
					}
					if (page == null) {
						page = entry.AtlasPage;
						texDimensions = new Vector2(page.Texture.width, page.Texture.height);
						pageSprites = new List<SpriteData>(page.Segments.Count);
						atlasSegmentNames = new List<string>(page.Segments.Count);
						atlasSegmentRects = new List<Rect>(page.Segments.Count);
						atlasSegmentAnchors = new List<Vector2>(page.Segments.Count);
					}
					// Sprites on other pages stay in the list for a later pass.
					if (entry.AtlasPage != page) continue;

					spriteData.RemoveAt(i);
					pageSprites.Add(entry);
					atlasSegmentNames.Add(entry.SpriteName);
					Rect trimmedRegion = CalculateTextureTrimmedRegion(entry.AtlasSegment);
					// Flips the trimmed rectangle vertically against the page height. For example,
					// on a 256-pixel-high page, a region at y 10 with height 20 becomes y 226.
					atlasSegmentRects.Add(new Rect(trimmedRegion.x, page.Texture.height - trimmedRegion.height - trimmedRegion.y, trimmedRegion.width, trimmedRegion.height));
					// Every sprite is anchored at (0,0).
					atlasSegmentAnchors.Add(new Vector2(0, 0));
				}
				// Reached only when every remaining entry had no page and was removed, so nothing
				// is left to bind.
				if (page == null) break; //means that we are done, we could not set anything

				collection = SpriteHelpers.SpriteCollectionGenerator_CreateFromTexture(null, page.Texture, spriteCollectionSize,
					texDimensions, atlasSegmentNames.ToArray(), atlasSegmentRects.ToArray(), null, atlasSegmentAnchors.ToArray(), null, "tk2d/CutoutVertexColorTintableTilted");
				collection.textureFilterMode = FilterMode.Point;

				Console.WriteLine(string.Format("ResourceLoader.BindSprites(): Creating new collection of {0} sprites.", pageSprites.Count));
				foreach (SpriteData data in pageSprites) {
					// Duplicates still receive the collection and id here, but they are not added
					// to BoundSprites, so lookups by that name keep returning the first sprite
					// bound under it.
					data.SpriteCollection = collection;
					data.SpriteIdInCollection = collection.GetSpriteIdByName(data.SpriteName);
					if (BoundSprites.ContainsKey(data.SpriteName)) {
						Console.WriteLine("ResourceLoader.BindSprites(): Duplicate sprite key, will not be loaded! name='" + data.SpriteName + @"' resource='" + data.ResourceName + @"'");
						continue;
					}
					Console.WriteLine("ResourceLoader.BindSprites(): Packed sprite: name='" + data.SpriteName + @"' resource='" + data.ResourceName + @"'");
					BoundSprites.Add(data.SpriteName, data);
				}

				//make sure that the collection does not get destroyed - it should always persist
				UnityEngine.Object.DontDestroyOnLoad(collection.gameObject);
			}
			if (spriteData.Count > 0) {
				Console.WriteLine(string.Format("ResourceLoader.BindSprites(): Not all sprites from the atlas packer were bound to a collection! Count='{0}', first unbound sprite: name='{1}' resource='{2}'", spriteData.Count, spriteData[0].SpriteName, spriteData[0].ResourceName));
			}
		}

		/// <summary>
		/// Calculates trimmed rectangle using tk2dRuntime.SpriteDefinition method.
		/// Does not return negative numbers in width and height.
		/// Returns a rectangle at position (0,0) if all pixels are transparent.
		/// </summary>
		private Rect CalculateTextureTrimmedRegion(RuntimeAtlasSegmentExtended segment) {
			// Scans every pixel of the segment on its page and grows a bounding box around the
			// non-transparent ones. The result is in page coordinates. If every pixel is
			// transparent, the untouched full segment rectangle is returned.
			bool first = false;
			Rect rect = new Rect(segment.X, segment.Y, segment.Width, segment.Height);
			for (int x = segment.X; x < segment.X + segment.Width; x++) {
				for (int y = segment.Y; y < segment.Y + segment.Height; y++) {
					if (segment.Page.Texture.GetPixel(x, y).a == 0) continue; //skip transparent pixels
					if (!first) {
						first = true;
						// The first opaque pixel seeds a zero-size box at its position; later
						// pixels only extend the edges.
						rect = new Rect(x, y, 0, 0);
						continue;
					}
					// Setting xMin or yMin moves that edge while the opposite edge stays fixed, so
					// the box only grows.
					if (rect.xMin > x) rect.xMin = x;
					if (rect.yMin > y) rect.yMin = y;
					if (rect.xMax < x) rect.xMax = x;
					if (rect.yMax < y) rect.yMax = y;
				}
			}
			// The maximum edges hold the index of the last opaque pixel, so one pixel is added.
			// For example, opaque columns 3 to 5 give xMin 3 and xMax 5, a width of 2, which
			// becomes 3.
			if (first) { rect.width += 1; rect.height += 1; } //we found a pixel, since they will be off by 1 due to this being exclusive
			return rect;
		}

		/// <summary>
		/// Writes every distinct page texture that holds bound sprites as "filename.N.atlas.png"
		/// under Resources/ExportedSpriteAtlases. For each one, a definition listing that page's
		/// sprites is written beside it as "filename.N.atlas.json", with N counting up from 0.
		/// </summary>
		public void ExportSpriteAtlases(string filename) {
			string internalBaseDir = "ExportedSpriteAtlases";
			string path = Path.Combine(FullPathResources, internalBaseDir);

			//Create a list of textures that have already been exported so we don't export duplicate.
			List<Texture2D> exportedTextures = new List<Texture2D>();
			// Each iteration exports one texture, and the loop ends when a scan of BoundSprites
			// finds no texture left to export.
			for (int loop = 0; ; loop++) {
				//Find a new texture that has not been exported.
				Texture2D currentTarget = null;
				var spriteEntries = new List<Tuple<string, int, int, int, int>>();
				foreach (var sprite in BoundSprites) {
					SpriteData data = sprite.Value;
					if (exportedTextures.Contains(data.AtlasSegment.Page.Texture)) continue; //Skip textures already exported.
					if (currentTarget == null) {
						//Create a new group of sprites to found out
						currentTarget = data.AtlasSegment.Page.Texture;
					} else {
						//This texture will go in the next atlas, our current one is already set up
						if (currentTarget != data.AtlasSegment.Page.Texture) continue;
					}

					//Add this element to the list for the current atlas.
					spriteEntries.Add(new Tuple<string, int, int, int, int>(data.SpriteName, data.AtlasSegment.X, data.AtlasSegment.Y, data.AtlasSegment.Width, data.AtlasSegment.Height));
				}
				if (currentTarget == null) { //We couldn't find a new target. We're done.
					return;
				}
				exportedTextures.Add(currentTarget);

				byte[] bytes = ImageConversion.EncodeToPNG(currentTarget);
				string filePath = Path.Combine(path, filename + string.Format(".{0}{1}", loop, SpriteAtlasExtensionDot));
				FileInfo fileInfo = new FileInfo(filePath);
				fileInfo.Directory.Create();
				Console.WriteLine(string.Format("ResourceLoader.ExportSpriteAtlases(): Saving PNG containing {0} sprites to file: {1}", spriteEntries.Count, filePath));
				File.WriteAllBytes(filePath, bytes);

				// This path is relative, because SaveToFile itself prefixes FullPathResources and
				// appends ".json".
				string filePathJson = Path.Combine(internalBaseDir, filename + string.Format(".{0}{1}", loop, SpriteAtlasExtensionTagDot));
				SaveToFile(spriteEntries, filePathJson);
			}
		}

		/// <summary>
		/// Getters for special objects.
		/// </summary>
		public T GetTextObject<T>(string name) where T : class {
			// Returns null for an unknown name; a stored object of another type makes the cast
			// throw rather than return null.
			if (BoundTexts.ContainsKey(name)) {
				return (T)BoundTexts[name];
			} else return null;
		}

		//Begin loading text

		private void LoadAllAutoloadTextsFromAssembly(Assembly assembly, string prefix) {
			if (assembly == null) throw new ArgumentNullException("assembly", "Assembly cannot be null.");
			if (prefix == null) throw new ArgumentNullException("prefix", "Prefix name cannot be null.");
			prefix = prefix.Trim(); if (prefix == "") throw new ArgumentException("Prefix name cannot be an empty (or whitespace only) string.", "prefix");

			// Name handling is the same as for sound banks, with ".json" as the required suffix;
			// for example, "Resources/AutoProcess/defs/items.atlas.json" becomes
			// "prefix:defs/items.atlas".
			foreach (var fullName in assembly.GetManifestResourceNames()) {
				string res = fullName;
				res = res.Replace('/', Path.DirectorySeparatorChar);
				res = res.Replace('\\', Path.DirectorySeparatorChar);
				if (res.IndexOf(ResourcesAutoprocessDirectoryName) != 0) continue;
				res = res.Substring(res.IndexOf(ResourcesAutoprocessDirectoryName) + ResourcesAutoprocessDirectoryName.Length);
				if (res.LastIndexOf(TextExtensionDot) != res.Length - TextExtensionDot.Length) continue;
				res = res.Substring(0, res.Length - TextExtensionDot.Length);
				if (res.IndexOf(Path.DirectorySeparatorChar) == 0) res = res.Substring(1);
				res = prefix + ":" + res;

				using (Stream stream = assembly.GetManifestResourceStream(fullName)) {
					object obj = LoadObjectFromTextStream(stream);
					// A JSON literal null also ends up here and is skipped.
					if (obj == null) {
						Console.WriteLine("ResourceLoader.LoadAllAutoloadTextsFromAssembly(): There was an issue loading the resource text. Resource='" + fullName + "'");
						continue;
					}
					// The first text loaded under a key wins, including texts from an earlier call
					// with the same prefix.
					if (BoundTexts.ContainsKey(res)) {
						Console.WriteLine("ResourceLoader.LoadAllAutoloadTextsFromAssembly(): Already contains a resource text of the name '" + res + "', not adding a duplicate. Resource='" + fullName + "'");
					} else {
						Console.WriteLine("ResourceLoader.LoadAllAutoloadTextsFromAssembly(): Loaded resource '" + res + "' from resource='" + fullName + "'.");
						BoundTexts.Add(res, obj);
					}
				}
			}
		}

		private void LoadAllAutoloadTextsFromPath(string path, string prefix) {
			if (path == null) throw new ArgumentNullException("path", "Path cannot be null.");
			if (prefix == null) throw new ArgumentNullException("prefix", "Prefix name cannot be null.");
			prefix = prefix.Trim(); if (prefix == "") throw new ArgumentException("Prefix name cannot be an empty (or whitespace only) string.", "prefix");

			path = path.Replace('/', Path.DirectorySeparatorChar);
			path = path.Replace('\\', Path.DirectorySeparatorChar);
			if (!Directory.Exists(path)) {
				Console.WriteLine("ResourceLoader.LoadAllAutoloadTextsFromPath(): Path doesn't exist, so there's nothing to load. Path='" + path + "'."); return;
			}

			// Unlike the other path loaders, the file paths are not separator-normalized here
			// before the root path is cut off.
			foreach (string file in Directory.GetFiles(path, "*" + TextExtensionDot, SearchOption.AllDirectories)) {
				string res = file;
				res = res.Substring(res.IndexOf(path) + path.Length);
				res = res.Substring(0, res.Length - TextExtensionDot.Length);
				if (res.IndexOf(Path.DirectorySeparatorChar) == 0) res = res.Substring(1);
				res = prefix + ":" + res;

				using (FileStream stream = File.OpenRead(file)) {
					object obj = LoadObjectFromTextStream(stream);
					if (obj == null) {
						Console.WriteLine("ResourceLoader.LoadAllAutoloadTextsFromPath(): There was an issue loading the resource text. Resource='" + file + "'");
						continue;
					}
					if (BoundTexts.ContainsKey(res)) {
						Console.WriteLine("ResourceLoader.LoadAllAutoloadTextsFromPath(): Already contains a resource text of the name '" + res + "', not adding a duplicate. Resource='" + file + "'");
					} else {
						Console.WriteLine("ResourceLoader.LoadAllAutoloadTextsFromPath(): Loaded resource '" + res + "' from resource='" + file + "'.");
						BoundTexts.Add(res, obj);
					}
				}
			}
		}

		/// <summary>
		/// Deserializes without a target type; the object's type comes from the "$type" names in
		/// the text, checked by the binder. The reader is not disposed here, and the caller's using
		/// block closes the stream.
		/// </summary>
		private static object LoadObjectFromTextStream(Stream stream) {
			StreamReader reader = new StreamReader(stream);
			return JsonConvert.DeserializeObject(reader.ReadToEnd(), GetJsonSerializerSettings());
		}
		/// <summary>
		/// A caller assembly, when given, widens the set of types that the binder accepts.
		/// </summary>
		private static JsonSerializerSettings GetJsonSerializerSettings(Assembly callerAssembly = null) {
			JsonSerializerSettings preset = new JsonSerializerSettings();
			// TypeNameHandling.All writes type names when saving and reads them when loading, so a
			// loaded object has the same concrete type it had when it was saved.
			preset.TypeNameHandling = TypeNameHandling.All;
			preset.SerializationBinder = new ResourceTypesBinder(callerAssembly);
			preset.Formatting = Formatting.Indented;
			return preset;
		}

		/// <summary>
		/// A "$type" in a resource text may only name this mod's own types, primitives, strings, and
		/// generic collections or arrays of those, so a text file can't make the deserializer create
		/// any other type. LoadFromFile also allows the types of T's assembly, unless that is the core library.
		/// </summary>
		private sealed class ResourceTypesBinder : Newtonsoft.Json.Serialization.DefaultSerializationBinder {
			private readonly Assembly CallerAssembly;
			public ResourceTypesBinder(Assembly callerAssembly) { CallerAssembly = callerAssembly; }

			public override Type BindToType(string assemblyName, string typeName) {
				// The base binder resolves the type first, and the check then runs on the resolved
				// type, throwing to stop deserialization when it is not allowed.
				Type type = base.BindToType(assemblyName, typeName);
				if (!IsAllowed(type)) throw new JsonSerializationException("Type '" + type.FullName + "' is not allowed in a resource text.");
				return type;
			}

			private bool IsAllowed(Type type) {
				// Arrays are judged by their element type, and generic types by every type
				// argument and then by their generic definition. For example, Dictionary<string,
				// int[]> passes because string, int and the System.Collections.Generic definition
				// each pass, while decimal is refused because it is not a primitive type.
				if (type.IsArray) return IsAllowed(type.GetElementType());
				if (type.IsGenericType) {
					foreach (Type argument in type.GetGenericArguments()) if (!IsAllowed(argument)) return false;
					type = type.GetGenericTypeDefinition();
				}
				return type.IsPrimitive || type == typeof(string) || type.Assembly == typeof(ResourceLoader).Assembly || type.Assembly == CallerAssembly || type.Namespace == "System.Collections.Generic";
			}
		}

		//Save and load JSON data. Usually for data that is specific to a save slot, but you can also use it for general settings.

		public static void SaveToFile(object data, string filename) {
			// The file name is relative to the game's Resources folder, and ".json" is always
			// appended. Missing directories are created first, and an existing file is
			// overwritten.
			string path = Path.Combine(FullPathResources, filename + TextExtensionDot);
			FileInfo fileInfo = new FileInfo(path);
			fileInfo.Directory.Create();
			Console.WriteLine("ResourceLoader.ExportToFile(): Saving object of type " + (data == null ? "null" : data.GetType().FullName) + " to file: " + path);
			File.WriteAllText(path, JsonConvert.SerializeObject(data, GetJsonSerializerSettings()));
		}

		public static T LoadFromFile<T>(string filename, out bool wasLoaded) where T : class {
			wasLoaded = false;
			string path = Path.Combine(FullPathResources, filename + TextExtensionDot);
			FileInfo fileInfo = new FileInfo(path);
			// wasLoaded stays false only when the file is missing; the result is null in that
			// case.
			if (!fileInfo.Exists) {
				Console.WriteLine("ResourceLoader.LoadFromFile(): File doesn't exist: " + path);
				return null;
			}
			Console.WriteLine("ResourceLoader.LoadFromFile(): Loading object from file: " + path);
			// T's assembly is added to the allowed types unless T comes from the core library. A
			// JSON null returns null with wasLoaded true, and an object of another type makes the
			// cast below throw.
			object obj = JsonConvert.DeserializeObject(File.ReadAllText(path), GetJsonSerializerSettings(typeof(T).Assembly == typeof(object).Assembly ? null : typeof(T).Assembly));
			wasLoaded = true;
			return (T)obj;
		}

		//Loader/binder methods

		public void LoadAllAutoloadResourcesFromAssembly(Assembly assembly, string prefix, int textureSize = 0) {
			// Texts load first because sprite loading looks up atlas definitions among the loaded
			// texts.
			LoadAllAutoloadTextsFromAssembly(assembly, prefix);
			LoadAllAutoloadSpritesFromAssembly(assembly, prefix, textureSize);
			LoadAllAutoloadSoundbanksFromAssembly(assembly, prefix);
		}

		public void LoadAllAutoloadResourcesFromPath(string path, string prefix, int textureSize = 0) {
			// Same order as the assembly loader, so that atlas definitions in the directory are
			// bound before its sprites are processed.
			LoadAllAutoloadTextsFromPath(path, prefix);
			LoadAllAutoloadSpritesFromPath(path, prefix, textureSize);
			LoadAllAutoloadSoundbanksFromPath(path, prefix);
		}
	}
}
