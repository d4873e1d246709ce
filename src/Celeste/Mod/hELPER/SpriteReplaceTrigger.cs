/*
 * Points the textures of sprites and images on chosen entities to a new path, either when the
 * level wakes or each time the player enters, depending on onLoad. Entities are chosen through the
 * IDTracker when target IDs are given. Otherwise they must have their center inside the trigger,
 * may be limited to listed type names, and tracked entities are also included. The paths of the
 * chosen components can first be narrowed to their shared prefix, which is then swapped for
 * spritePath. Sprites get new animation tables, either from Sprites.xml when the path starts with
 * '$' or by loading frames again from the atlas, and then resume their current animation at the
 * same frame.
 */
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Celeste.Mod.hELPER
{
	
	[CustomEntity("hELPER/SpriteReplaceTrigger")]
	class SpriteReplaceTrigger : Trigger
	{
		
		/// <summary>
		/// Bit flags saying which component kinds feed the shared prefix. Images and Sprites can be
		/// combined, and All selects both.
		/// </summary>
		private enum CommonBasePathOption
		{
			None = 0,
			Images = 1 << 0, // 0b01
			Sprites = 1 << 1, // 0b10
			All = Images | Sprites // 0b11
		}

		/// <summary>
		/// True runs the replacement once in Awake; false runs it on every OnEnter instead.
		/// </summary>
		readonly bool onLoad;
		readonly bool useSpritesXML;
		/// <summary>
		/// When set, frames are rebuilt one by one from each old frame's numeric suffix and keep
		/// the old image names, rather than being loaded through GetFrames.
		/// </summary>
		readonly bool forceOldNames;
		readonly string spritePath;
		readonly CommonBasePathOption useCommonBasePath;
		/// <summary>
		/// Recomputed on every replacement; "[NULL]" is the seed used when no component path is
		/// found.
		/// </summary>
		string commonBasePath;
		readonly bool useAffectedTypes;
		readonly string[] affectedTypes;
		readonly bool useIDs;
		readonly int[] IDs;
		/// <summary>
		/// Created in Added, so EntitySelectionPredicate and logging need Added to have run first.
		/// </summary>
		IDTracker tracker;

		public SpriteReplaceTrigger(EntityData data, Vector2 offset) : base(data, offset)
		{
			onLoad = data.Bool("onLoad", true);
			forceOldNames = data.Bool("forceOldNames", false);
			useCommonBasePath = data.Enum("commonBasePath", CommonBasePathOption.Images);
			spritePath = data.Attr("spritePath", "").Trim();
			Active = spritePath.Length > 0;
			// A leading '$' means the rest of the path names a Sprites.xml entry; images are then
			// left untouched.
			useSpritesXML = spritePath.StartsWith("$");
			// Splits a comma list and drops duplicates and empty entries, so "A,,A,B" gives
			// ["A","B"]. Entries are matched against each entity type's FullName.
			affectedTypes = data.Attr("affectedTypes", "").Split(',').Distinct().Where(s => !s.Equals("")).ToArray();
			useAffectedTypes = affectedTypes.Length > 0;
			// Same cleanup as affectedTypes; an entry int.Parse cannot read throws while the
			// trigger is being built.
			IDs = data.Attr("targetIDs", "").Split(',').Distinct().Where(s => !s.Equals("")).Select(id => int.Parse(id)).ToArray();
			useIDs = IDs.Length > 0;
		}

		public override void Added(Scene scene)
		{
			base.Added(scene);
			Add(tracker = new IDTracker(IDs));
		}

		private IEnumerable<IEnumerable<Component>> SelectComponentsOfType<T>(IEnumerable<ComponentList> list) where T : Component
		{
			// Requires the exact runtime type, so a component whose class derives from T is not
			// collected under T. Entities with no matching component yield no group.
			return list.ToList().Select(componentList => componentList.ToList().Where(c => c is T && c.GetType() == typeof(T))).ToList()
				.Where(componentList => componentList.Count() > 0);
		}

		private bool EntitySelectionPredicate(Entity entity)
		{
			// With IDs, only tracked entities count. Otherwise an entity counts if its center lies
			// in the trigger and, when types are listed, its type matches, or if the tracker holds
			// it.
			return useIDs ? tracker.HasEntity(entity) : 
				(CollidePoint(entity.Center) && (!useAffectedTypes || affectedTypes.Contains(entity.GetType().FullName))) || tracker.HasEntity(entity);
		}

		private bool HasNonNullSprite(List<IEnumerable<Component>> sprites)
		{
			return sprites.Any(list => list.Any(c => ((Sprite)c)?.Path != null));
		}

		private Sprite FirstNonNullSprite(List<IEnumerable<Component>> sprites)
		{
			return (Sprite)sprites.First(list => list.Any(c => ((Sprite)c)?.Path != null)).First(c => ((Sprite)c)?.Path != null);
		}

		private bool HasNonNullImage(List<IEnumerable<Component>> images)
		{
			return images.Any(list => list.Any(c => ((Image)c)?.Texture.AtlasPath != null));
		}

		private Image FirstNonNullImage(List<IEnumerable<Component>> images)
		{
			return (Image)images.First(list => list.Any(c => ((Image)c)?.Texture.AtlasPath != null)).First(c => ((Image)c)?.Texture.AtlasPath != null);
		}

		private void ReplaceSpritesAndImages()
		{
			// filter all entities with sprites
			IEnumerable<ComponentList> componentLists = SceneAs<Level>().Entities.Where<Entity>(EntitySelectionPredicate).ToList().Select(boundedEntity => {
				return boundedEntity.Components;
			});
			Logger.Log(nameof(hELPER), $"{componentLists.ToArray().Length}: {tracker}");
			// filter all sprites in it
			List<IEnumerable<Component>> sprites = SelectComponentsOfType<Sprite>(componentLists).ToList();
			List<IEnumerable<Component>> images = SelectComponentsOfType<Image>(componentLists).ToList();
			// The prefix is seeded from the first sprite path when Sprites is enabled, otherwise
			// from the first image path. It is then reduced against every path. For example,
			// "characters/x/idle" and "characters/x/run" leave "characters/x/". With the "[NULL]"
			// seed, any path not starting with '[' reduces it to "".
			if (useCommonBasePath != CommonBasePathOption.None)
			{
				commonBasePath = "[NULL]";
				if ((useCommonBasePath & CommonBasePathOption.Sprites) != 0 && HasNonNullSprite(sprites))
				{
					commonBasePath = FirstNonNullSprite(sprites).Path;
				}
				else if (!useSpritesXML && (useCommonBasePath & CommonBasePathOption.Images) != 0 && HasNonNullImage(images))
				{
					commonBasePath = FirstNonNullImage(images).Texture.AtlasPath;
				}
				// Under All, sprite and image paths narrow the same single prefix.
				if ((useCommonBasePath & CommonBasePathOption.Sprites) != 0)
				{
					// find common ground
					sprites.ForEach(list => list.ToList().Where(c => ((Sprite)c).Path != null).ToList()
					.ForEach(c =>
					{
						commonBasePath = CommonStart(commonBasePath, ((Sprite)c).Path);
					}));
				}

				if (!useSpritesXML && (useCommonBasePath & CommonBasePathOption.Images) != 0)
				{
					images.ForEach(list => list.ToList().Where(c => ((Image)c).Texture.AtlasPath != null).ToList()
					.ForEach(c =>
					{
						commonBasePath = CommonStart(commonBasePath, ((Image)c).Texture.AtlasPath);
						Logger.Log("hELPER Images", ((Image)c).Texture.AtlasPath);
					}));
				}
			}
			// Sprites are always replaced; images only when not using Sprites.xml.
			sprites.ForEach(list => list.ToList().ForEach(c =>
			{
				ReplaceSprite((Sprite)c);
			}));
			if (!useSpritesXML)
			{
				images.ForEach(list => ReplaceImages(list));
			}
		}

		/// <summary>
		/// Handle to Sprite's non-public GetFrames, which ReplaceSprite invokes with a path and a
		/// null second argument to load an animation's frames.
		/// </summary>
		private static readonly MethodInfo GetFrames = typeof(Sprite).GetMethod("GetFrames", BindingFlags.Instance | BindingFlags.NonPublic);

		public override void Awake(Scene scene)
		{
			base.Awake(scene);
			if (onLoad)
			{
				ReplaceSpritesAndImages();
			}
		}

		public override void OnEnter(Player player)
		{
			// With onLoad false, every entry repeats the replacement on paths that may already
			// have been replaced.
			if (!onLoad)
			{
				ReplaceSpritesAndImages();
			}
		}

		private void ReplaceImages(IEnumerable<Component> images)
		{
			Logger.Log(nameof(hELPER), $"Replacing image base path {((useCommonBasePath & CommonBasePathOption.Images) != 0 ? commonBasePath : "...")} with new base path {spritePath}.");
			// iterate through all image components that are valid
			images.ToList().Where(c => ((Image)c).Texture.AtlasPath != null).ToList().ForEach(c =>
			{
				MTexture texture = ((Image)c).Texture;
				string oldPath = texture.AtlasPath;
				// if there's no common path everything is replaced
				// otherwise just the common path is replaced
				if (images.Count() == 1 || (useCommonBasePath & CommonBasePathOption.Images) == 0 || commonBasePath.Length == 0)
				{
					// replaces the folder
					int img_path_sep = Math.Max(oldPath.LastIndexOf('/'), oldPath.LastIndexOf('\\'));
					string oldFolder = oldPath.Substring(0, Math.Max(img_path_sep, 0));
					oldPath = oldPath.Replace(oldFolder, spritePath);
				}
				else
				{
					oldPath = oldPath.Replace(commonBasePath, spritePath);
				}
				// The new texture is looked up in the same atlas the old texture came from.
				MTexture newTexture = texture.Atlas[oldPath];
				((Image)c).Texture = newTexture;
			});
		}

		/// <summary>
		/// Returns the longest prefix of b that a also starts with, growing one character at a
		/// time. For example, "abcX" and "abcY" give "abc"; an empty b or a different first
		/// character gives "".
		/// </summary>
		private string CommonStart(string a, string b)
		{
			string commonPath = "";
			for (int length = 1; length <= b.Length; length += 1)
			{
				if (!a.StartsWith(b.Substring(0, length)))
				{
					break;
				}
				else
				{
					commonPath = b.Substring(0, length);
				}
			}
			return commonPath;
		}

		private void ReplaceSprite(Sprite s)
		{
			if (s == null)
			{
				return;
			}
			// DynData gives access to the sprite's private "animations" and "atlas" fields.
			DynData<Sprite> dynamicData = new DynData<Sprite>(s);
			// get old animations
			Dictionary<string, Sprite.Animation> animations = dynamicData.Get<Dictionary<string, Sprite.Animation>>("animations");
			// get new animations
			Dictionary<string, Sprite.Animation> newAnimations = new Dictionary<string, Sprite.Animation>(animations.Count);
			if (useSpritesXML)
			{
				// The bank sprite's animations replace those of the same name and add any new
				// ones.
				Sprite replace = GFX.SpriteBank.Create(spritePath.Substring(1));
				newAnimations = replace.Animations;
				Logger.Log(nameof(hELPER), $"Replacing sprite with \"{spritePath.Substring(1)}\" from Sprites.xml. {{{replace}, {replace?.Animations?.Count}, {replace?.Animations?.Keys?.First()}}}");
			}
			else
			{
				string normalizedPath = s.Path?.TrimEnd('\\', '/');
				// A sprite without an atlas takes one from the first frame of each animation.
				bool useOldAtlas = dynamicData.Get<Atlas>("atlas") == null;
				bool usedSubP = false;
				string commonSubPath = null;
				Logger.Log(nameof(hELPER), $"Replacing sprite path {((useCommonBasePath & CommonBasePathOption.Sprites) != 0 ? (commonBasePath) : (s.Path ?? "<NULL>"))} with path {spritePath}. {{{animations.FirstOrDefault().Key}, {animations.FirstOrDefault().Value?.Frames[0].AtlasPath ?? "<NULL>"}, {useOldAtlas}}}");
				// The forceOldNames branch builds fullPath from this new Path.
				s.Path = spritePath;
				foreach (KeyValuePair<string, Sprite.Animation> kvp in animations)
				{
					// subsequent frames
					if (useOldAtlas)
					{
						dynamicData.Set("atlas", kvp.Value.Frames[0].Atlas);
					}
					// Strips trailing frame digits, so "characters/player/idle00" becomes
					// "characters/player/idle".
					string imageBasePath = kvp.Value.Frames[0].AtlasPath?.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
					string newPath = imageBasePath ?? kvp.Key;
					// To get the animation's relative name, the first rule that applies removes
					// one of these: the shared prefix, the sprite's old path, or a remembered
					// commonSubPath. If the base path contains the animation key, the key is used
					// instead and the leftover text is kept as commonSubPath for later animations.
					if ((useCommonBasePath & CommonBasePathOption.Sprites) != 0 && !commonBasePath.Equals("[NULL]") && commonBasePath.Length > 0)
					{
						newPath = newPath.Replace(commonBasePath, "");
					}
					else if (normalizedPath != null)
					{
						newPath = newPath.Replace(normalizedPath, "");
					}
					else if (imageBasePath?.Contains(kvp.Key) == true)
					{
						commonSubPath = imageBasePath.Replace(newPath = kvp.Key, "");
					}
					else if (commonSubPath != null)
					{
						newPath = newPath.Replace(commonSubPath, "");
					}
					// If nothing was stripped, the name falls back to the animation key.
					if (normalizedPath?.EndsWith(kvp.Key) == true)
					{
						newPath = $"{newPath}/{kvp.Key}";
					}
					else if (newPath == imageBasePath)
					{
						newPath = kvp.Key;
					}
					if (forceOldNames)
					{
						// Keeps newPath's directory and takes the file name from the old atlas
						// path. For example, "dash/anim" with "a/b/dashImg" gives "dash/dashImg";
						// with no separator the directory becomes "".
						int newPathIndex = Math.Max(newPath.LastIndexOf('\\'), newPath.LastIndexOf('/'));
						if (newPathIndex < 0)
						{
							newPathIndex = 0;
						}
						int atlasPathIndex = Math.Max(imageBasePath?.LastIndexOf('\\') ?? -1, imageBasePath?.LastIndexOf('/') ?? -1);
						if (atlasPathIndex < 0)
						{
							atlasPathIndex = -1;
						}
						// replaces subdirectory with atlas directory for image name
						newPath = $"{newPath.Substring(0, newPathIndex)}/{imageBasePath?.Substring(atlasPathIndex + 1) ?? kvp.Key}";
					}
					// Guarantees exactly one leading slash, so "idle" becomes "/idle".
					newPath = $"/{newPath.TrimStart('/', '\\')}";
					if (!forceOldNames)
					{
						// Delay and Goto are copied; only the frames change.
						newAnimations[kvp.Key] = new Sprite.Animation()
						{
							Delay = animations[kvp.Key].Delay,
							Frames = (MTexture[])GetFrames.Invoke(s, new object[] { newPath, null }),
							Goto = animations[kvp.Key].Goto
						};
					}
					else
					{
						MTexture[] frames = new MTexture[kvp.Value.Frames.Length];
						int i = 0;
						Atlas atlas = dynamicData.Get<Atlas>("atlas");
						string fullPath = $"{s.Path}{newPath}";
						foreach (MTexture oldTexture in kvp.Value.Frames)
						{
							// The index expression has already incremented i, so i-1 is the
							// current slot. A frame's number is its old path minus the base, e.g.
							// "idle03" minus "idle" gives 3.
							frames[i++] = atlas.GetAtlasSubtexturesAt(fullPath, int.Parse(oldTexture.AtlasPath?.Replace(imageBasePath ?? "", "") ?? (i - 1).ToString()));
						}
						newAnimations[kvp.Key] = new Sprite.Animation() { Delay = animations[kvp.Key].Delay, Frames = frames, Goto = animations[kvp.Key].Goto };
					}
				}
			}
			// New entries overwrite old ones in the sprite's own dictionary; animations with no
			// new entry keep their old frames.
			foreach (KeyValuePair<string, Sprite.Animation> kvp in newAnimations)
			{
				animations[kvp.Key] = newAnimations[kvp.Key]; // resets animations
			}
			// The current animation and frame are captured before Stop, so PlayOffset can resume
			// the same spot with the new frames.
			string currentAnim = s.CurrentAnimationID;
			int currentFrame = s.CurrentAnimationFrame;
			s.Stop();
			// restore animation state
			s.PlayOffset(currentAnim, currentFrame, false);
		}
	}
}
