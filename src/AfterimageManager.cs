/*
 * Draws fading snapshots of a character mesh behind a CharacterVisual. Callers register styles per
 * requester through Request, and the highest-priority, newest style drives a coroutine on the
 * visual that spawns a snapshot every Interval. Each snapshot bakes the visual's enabled character
 * renderers, and optionally its move-style prop renderers, into static meshes with new materials
 * built from the style's shader. It is tracked in a global oldest-first list capped by config, and
 * FadeAndDestroy feeds shader parameters each frame until Lifetime runs out. Renderer discovery is
 * cached per visual until ReleaseVisual or Clear, and player position and camera frustum are
 * cached once per frame for all fades.
 */
using BepInEx;
using HarmonyLib;
using Reptile;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Plugin
{
	public static class AfterimageManager
	{
		/// <summary>
		/// Immutable style settings. Request overwrites Sequence with a global counter so equal
		/// priorities can be ordered, and AreStylesEqual ignores it.
		/// </summary>
		public struct AfterimageStyle
		{
			public readonly Shader Shader;
			public readonly Texture2D GradientTexture;
			public readonly float Interval;
			public readonly float Lifetime;
			public readonly float FadeSpeed;
			public readonly int Priority;
			public readonly long Sequence;

			public AfterimageStyle(
				Shader shader,
				Texture2D gradientTexture = null,
				float interval = 0.07f,
				float lifetime = 0.55f,
				float fadeSpeed = 8f,
				int priority = 0,
				long sequence = 0)
			{
				Shader = shader;
				GradientTexture = gradientTexture;
				Interval = interval;
				Lifetime = lifetime;
				FadeSpeed = fadeSpeed;
				Priority = priority;
				Sequence = sequence;
			}

			/// <summary>
			/// Copies every field but Sequence, so the stored request keeps the caller's settings
			/// plus its registration order.
			/// </summary>
			public AfterimageStyle WithSequence(long sequence)
				=> new AfterimageStyle(Shader, GradientTexture, Interval, Lifetime, FadeSpeed, Priority, sequence);
		}

		/// <summary>
		/// Per-visual bookkeeping: requests keyed by requester id, the style currently chosen (null
		/// when no trail runs) and the coroutine spawning that trail.
		/// </summary>
		private class VisualState
		{
			public Coroutine ActiveTrailCoroutine;
			public AfterimageStyle? ActiveStyle;
			public readonly Dictionary<string, AfterimageStyle> Requests = new Dictionary<string, AfterimageStyle>();
		}

		/// <summary>
		/// One part of a snapshot: the baked mesh and the materials created for it, both destroyed
		/// in DestroyAfterimage. One binder is built per material at construction so FadeAndDestroy
		/// can set parameters without extra lookups.
		/// </summary>
		private sealed class CapturedRenderer
		{
			public readonly Renderer Renderer;
			public readonly Material[] Materials;
			public readonly Mesh Mesh;
			public readonly ShaderParameterBinder[] Binders;

			public CapturedRenderer(Renderer renderer, Material[] materials, Mesh mesh)
			{
				Renderer = renderer;
				Materials = materials;
				Mesh = mesh;
				Binders = Array.ConvertAll(materials, material => new ShaderParameterBinder(material));
			}
		}

		/// <summary>
		/// The two mesh flags are mutable because AddRendererCandidate ORs in flags when the same
		/// renderer is reached from more than one root. IsExcluded is fixed at first discovery.
		/// </summary>
		private sealed class RendererCandidate
		{
			public readonly Renderer Renderer;
			public bool IsCharacterMesh;
			public bool IsMoveStyleMesh;
			public readonly bool IsExcluded;

			public RendererCandidate(Renderer renderer, bool isCharacterMesh, bool isMoveStyleMesh, bool isExcluded)
			{
				Renderer = renderer;
				IsCharacterMesh = isCharacterMesh;
				IsMoveStyleMesh = isMoveStyleMesh;
				IsExcluded = isExcluded;
			}
		}

		/// <summary>
		/// Cached split of a visual's candidates. A renderer flagged as both character and
		/// move-style mesh appears only in Character.
		/// </summary>
		private sealed class CandidateSet
		{
			public readonly RendererCandidate[] Character;
			public readonly RendererCandidate[] MoveStyle;

			public CandidateSet(RendererCandidate[] character, RendererCandidate[] moveStyle)
			{
				Character = character;
				MoveStyle = moveStyle;
			}
		}

		/// <summary>
		/// Node allows removal from ActiveAfterimages without a search. IsActive turns false once
		/// destroyed, which ends the fade loop and makes a second DestroyAfterimage call a no-op.
		/// </summary>
		private sealed class ActiveAfterimage
		{
			public readonly GameObject GameObject;
			public readonly List<CapturedRenderer> Renderers;
			public readonly Bounds CullBounds;
			public LinkedListNode<ActiveAfterimage> Node;
			public bool IsActive;

			public ActiveAfterimage(GameObject gameObject, List<CapturedRenderer> renderers, Bounds cullBounds)
			{
				GameObject = gameObject;
				Renderers = renderers;
				CullBounds = cullBounds;
				IsActive = true;
			}
		}

		/// <summary>
		/// Hosts a fade coroutine on the snapshot's own GameObject, so the coroutine stops when
		/// that object is destroyed rather than depending on the character visual.
		/// </summary>
		private sealed class AfterimageCoroutineRunner : MonoBehaviour
		{
			public Coroutine Run(IEnumerator coroutine) => StartCoroutine(coroutine);
		}

		/// <summary>
		/// Margin in world units added on every side of the capture bounds. Bounds.Expand takes a
		/// total size, hence the doubling at use.
		/// </summary>
		private const float CullPadding = 0.5f;
		private static readonly Dictionary<CharacterVisual, VisualState> VisualStates
			= new Dictionary<CharacterVisual, VisualState>();
		/// <summary>
		/// Live snapshots in spawn order, oldest first, so cap eviction takes from the front.
		/// </summary>
		private static readonly LinkedList<ActiveAfterimage> ActiveAfterimages = new LinkedList<ActiveAfterimage>();
		private static readonly Dictionary<CharacterVisual, CandidateSet> RendererCandidatesByVisual
			= new Dictionary<CharacterVisual, CandidateSet>();
		/// <summary>
		/// Scratch list filled by CollectSources; cleared at the start of every SpawnAfterimage.
		/// </summary>
		private static readonly List<Renderer> SourceRendererBuffer = new List<Renderer>();
		private static readonly System.Random Rng = new System.Random();
		private static long NextStyleSequence;
		private static long NextAfterimageIndex;
		/// <summary>
		/// Frame stamps start at -1 so the first call in any frame recomputes the cached state.
		/// </summary>
		private static int PlayerStateFrame = -1;
		private static int CameraStateFrame = -1;
		private static bool HasPlayerState;
		private static Vector3 PlayerPos;
		private static Vector3 PlayerSegBottom;
		private static Vector3 PlayerSegTop;
		private static readonly Plane[] MainCameraFrustum = new Plane[6];
		private static bool HasCameraFrustum;
		private static bool WarnedNoCamera;

		/// <summary>
		/// The ReferenceEquals check lets a destroyed visual, which compares equal to null under
		/// Unity's ==, still be removed from both dictionaries. Its coroutine is stopped only while
		/// the object is alive. Snapshots already spawned keep fading.
		/// </summary>
		public static void ReleaseVisual(CharacterVisual visual)
		{
			if (ReferenceEquals(visual, null))
				return;

			RendererCandidatesByVisual.Remove(visual);
			if (!VisualStates.TryGetValue(visual, out VisualState state))
				return;

			if (visual != null && state.ActiveTrailCoroutine != null)
				visual.StopCoroutine(state.ActiveTrailCoroutine);
			VisualStates.Remove(visual);
		}

		/// <summary>
		/// Keys and the list are copied to arrays first because ReleaseVisual and DestroyAfterimage
		/// modify the collections being walked.
		/// </summary>
		public static void Clear()
		{
			foreach (CharacterVisual visual in VisualStates.Keys.ToArray())
				ReleaseVisual(visual);

			foreach (ActiveAfterimage afterimage in ActiveAfterimages.ToArray())
				DestroyAfterimage(afterimage);

			RendererCandidatesByVisual.Clear();
		}

		/// <summary>
		/// Enabling adds or replaces this requester's entry with a fresh sequence; disabling
		/// removes it. requesterId is a Dictionary key and so must not be null.
		/// </summary>
		public static void Request(
			CharacterVisual visual,
			string requesterId,
			bool enabled,
			AfterimageStyle style = default)
		{
			if (visual == null)
				return;

			if (!VisualStates.TryGetValue(visual, out VisualState state))
			{
				state = new VisualState();
				VisualStates[visual] = state;
			}

			if (enabled)
				state.Requests[requesterId] = style.WithSequence(++NextStyleSequence);
			else
				state.Requests.Remove(requesterId);

			// Highest Priority wins; on a tie the newest Sequence wins. Example: A (priority 1,
			// seq 5) and B (priority 1, seq 7) give B, but adding C (priority 2, seq 3) gives C.
			AfterimageStyle? winner = null;
			foreach (AfterimageStyle request in state.Requests.Values)
			{
				if (!winner.HasValue
					|| request.Priority > winner.Value.Priority
					|| (request.Priority == winner.Value.Priority
						&& request.Sequence > winner.Value.Sequence))
				{
					winner = request;
				}
			}

			// An unchanged winner leaves the running trail alone, so repeating the same request
			// does not restart the spawn timer.
			if (AreStylesEqual(winner, state.ActiveStyle))
				return;

			state.ActiveStyle = winner;
			if (state.ActiveTrailCoroutine != null)
			{
				visual.StopCoroutine(state.ActiveTrailCoroutine);
				state.ActiveTrailCoroutine = null;
			}

			// A null winner, or one without a shader, leaves the trail stopped.
			if (winner?.Shader != null)
				state.ActiveTrailCoroutine = visual.StartCoroutine(TrailRoutine(visual, winner.Value));
		}

		/// <summary>
		/// Spawns at once, then once per interval until Request or ReleaseVisual stops it. The
		/// clamp keeps the wait positive; a tiny interval still spawns at most about once per frame
		/// because the coroutine resumes on a later frame.
		/// </summary>
		private static IEnumerator TrailRoutine(CharacterVisual visual, AfterimageStyle style)
		{
			float interval = Mathf.Max(0.0001f, style.Interval);
			while (true)
			{
				SpawnAfterimage(visual, style);
				yield return new WaitForSeconds(interval);
			}
		}

		/// <summary>
		/// Computes player data at most once per frame. The segment runs vertically through the
		/// centre of the main renderer's bounds, from its bottom to its top; without that renderer,
		/// all three points are the player's transform position. HasPlayerState stays false when
		/// there is no local player.
		/// </summary>
		private static void RefreshPlayerState()
		{
			if (PlayerStateFrame == Time.frameCount)
				return;

			PlayerStateFrame = Time.frameCount;
			HasPlayerState = false;

			Player localPlayer = Gscope.Player;
			if (localPlayer == null)
				return;

			Vector3 anchor = localPlayer.transform.position;
			PlayerSegTop = anchor;
			PlayerSegBottom = anchor;
			PlayerPos = anchor;

			CharacterVisual characterVisual = localPlayer.characterVisual;
			SkinnedMeshRenderer mainRenderer = characterVisual != null ? characterVisual.mainRenderer : null;
			if (mainRenderer != null)
			{
				Bounds bounds = mainRenderer.bounds;
				PlayerSegBottom = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
				PlayerSegTop = new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
			}

			HasPlayerState = true;
		}

		private static void SpawnAfterimage(CharacterVisual visual, AfterimageStyle style)
		{
			SkinnedMeshRenderer mainRenderer = visual.mainRenderer;
			Shader shader = style.Shader;
			if (shader == null)
				return;

			// The first spawn for a visual discovers, logs and caches its candidates; later spawns
			// reuse them, so renderers added to the visual afterwards are not seen.
			if (!RendererCandidatesByVisual.TryGetValue(visual, out CandidateSet candidates))
			{
				List<RendererCandidate> discovered = DiscoverRendererCandidates(visual, mainRenderer);
				LogRendererCandidates(visual, discovered);
				candidates = BuildCandidateSet(discovered);
				RendererCandidatesByVisual[visual] = candidates;
			}
			SourceRendererBuffer.Clear();
			Bounds bounds = new Bounds();
			bool hasBounds = false;
			// The bounds become the union of all captured renderers at the spawn pose. They are
			// used for the spawn-time cull test and stored for culling on each fade frame.
			CollectSources(candidates.Character, ref bounds, ref hasBounds);

			if (Plugin.CFG.CaptureMoveStyleMeshes.Value)
				CollectSources(candidates.MoveStyle, ref bounds, ref hasBounds);

			// The warning repeats on every trail tick while nothing is enabled.
			if (SourceRendererBuffer.Count == 0)
			{
				Debug.LogWarning($"[{nameof(AfterimageManager)}] No enabled character meshes found for '{visual.name}'");
				return;
			}

			bounds.Expand(CullPadding * 2f);
			// An offscreen spawn is skipped entirely, before any eviction.
			if (Plugin.CFG.CullOffscreenAfterimages.Value && IsOffscreen(bounds))
				return;

			// The cap is at least 1, and eviction happens before adding. Example: cap 3 with 3
			// live snapshots destroys the oldest, leaving 3 after the add.
			int cap = Math.Max(1, Plugin.CFG.MaxAfterimages.Value);
			while (ActiveAfterimages.Count >= cap)
			{
				LinkedListNode<ActiveAfterimage> first = ActiveAfterimages.First;
				if (first == null)
					break;

				DestroyAfterimage(first.Value);
			}

			var afterimageObject = new GameObject("afterimage");
			var captured = new List<CapturedRenderer>(SourceRendererBuffer.Count);

			foreach (Renderer source in SourceRendererBuffer)
			{
				Mesh baked;

				// A skinned renderer is baked into a new mesh in its current pose. A plain mesh
				// renderer's shared mesh is copied, so destroying the snapshot mesh later leaves
				// the source asset alone. Other renderer types are skipped.
				if (source is SkinnedMeshRenderer skinned)
				{
					baked = new Mesh();
					skinned.BakeMesh(baked);
				}
				else if (source is MeshRenderer meshRenderer)
				{
					MeshFilter sourceFilter = meshRenderer.GetComponent<MeshFilter>();
					if (sourceFilter == null || sourceFilter.sharedMesh == null)
						continue;

					baked = UnityEngine.Object.Instantiate(sourceFilter.sharedMesh);
				}
				else
				{
					continue;
				}

				GameObject copy = new GameObject("afterimage mesh");
				copy.transform.SetParent(afterimageObject.transform, true);
				// The parent stays at the origin with identity transform, so copying world pose
				// and using lossyScale as localScale reproduces the source's world placement.
				copy.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);

				copy.transform.localScale = source.transform.lossyScale;

				MeshFilter targetFilter = copy.AddComponent<MeshFilter>();
				targetFilter.sharedMesh = baked;

				MeshRenderer targetRenderer = copy.AddComponent<MeshRenderer>();
				Material[] sourceMaterials = source.sharedMaterials;
				// One material is made per submesh, at least one. Source materials are matched by
				// index, clamped to the last. Example: 3 submeshes and 2 source materials use
				// sources 0, 1, 1.
				Material[] copiedMaterials = new Material[Mathf.Max(1, baked.subMeshCount)];

				for (int i = 0; i < copiedMaterials.Length; i++)
				{
					var material = new Material(shader);
					ShaderSettings.Apply(shader, material);
					Material sourceMaterial = sourceMaterials.Length > 0
						? sourceMaterials[Math.Min(i, sourceMaterials.Length - 1)]
						: null;
					BindCharacterTexture(material, sourceMaterial);
					copiedMaterials[i] = material;
				}

				targetRenderer.sharedMaterials = copiedMaterials;
				captured.Add(new CapturedRenderer(targetRenderer, copiedMaterials, baked));
			}

			// If every source was skipped, only the empty container exists, and it is destroyed.
			if (captured.Count == 0)
			{
				UnityEngine.Object.Destroy(afterimageObject);
				return;
			}

			// The seed is in [0, 1). The modulo keeps the index below 100000, well inside the
			// range where a float holds integers exactly.
			float seed = (float)Rng.NextDouble();
			float index = NextAfterimageIndex++ % 100000L;
			var activeAfterimage = new ActiveAfterimage(afterimageObject, captured, bounds);
			activeAfterimage.Node = ActiveAfterimages.AddLast(activeAfterimage);

			IEnumerator routine = FadeAndDestroy(activeAfterimage, style, seed, index);
			// With the option on, the fade runs on the snapshot object itself. Otherwise it runs
			// on the visual, and if the visual is disabled or destroyed the fade stops and the
			// snapshot remains until evicted or cleared.
			if (Plugin.CFG.FixPersistentAfterimages.Value)
			{
				var runner = afterimageObject.AddComponent<AfterimageCoroutineRunner>();
				runner.Run(routine);
			}
			else
			{
				visual.StartCoroutine(routine);
			}
		}

		/// <summary>
		/// Skips destroyed, disabled or inactive renderers. The first accepted renderer replaces
		/// the default Bounds instead of being merged into it, since that default is a zero-size
		/// box at the origin and would stretch the union toward it.
		/// </summary>
		private static void CollectSources(RendererCandidate[] candidates, ref Bounds bounds, ref bool hasBounds)
		{
			foreach (RendererCandidate candidate in candidates)
			{
				Renderer source = candidate.Renderer;
				if (source == null || !source.enabled || !source.gameObject.activeInHierarchy)
					continue;

				SourceRendererBuffer.Add(source);
				Bounds candidateBounds = source.bounds;
				if (hasBounds)
					bounds.Encapsulate(candidateBounds);
				else
				{
					bounds = candidateBounds;
					hasBounds = true;
				}
			}
		}

		/// <summary>
		/// Excluded candidates are dropped, and candidates with neither flag are dropped too.
		/// </summary>
		private static CandidateSet BuildCandidateSet(List<RendererCandidate> discovered)
		{
			var character = new List<RendererCandidate>();
			var moveStyle = new List<RendererCandidate>();
			foreach (RendererCandidate candidate in discovered)
			{
				if (candidate.IsExcluded)
					continue;

				if (candidate.IsCharacterMesh)
					character.Add(candidate);
				else if (candidate.IsMoveStyleMesh)
					moveStyle.Add(candidate);
			}

			return new CandidateSet(character.ToArray(), moveStyle.ToArray());
		}

		/// <summary>
		/// The dictionary merges renderers reached from several roots. The main renderer is flagged
		/// as a character mesh whether or not it lies under root.
		/// </summary>
		private static List<RendererCandidate> DiscoverRendererCandidates(CharacterVisual visual, SkinnedMeshRenderer mainRenderer)
		{
			var detected = new Dictionary<Renderer, RendererCandidate>();

			if (visual.root != null)
				AddRendererCandidates(visual.root.gameObject, visual.root, isCharacterHierarchy: true, isMoveStyleRoot: false, detected);

			if (mainRenderer != null)
				AddRendererCandidate(mainRenderer, isCharacterMesh: true, isMoveStyleMesh: false, visual.root, detected);

			foreach (GameObject root in GetMoveStyleRoots(visual.moveStyleProps))
				AddRendererCandidates(root, visual.root, isCharacterHierarchy: false, isMoveStyleRoot: true, detected);

			return detected.Values.ToList();
		}

		/// <summary>
		/// Any entry may be null; AddRendererCandidates ignores null roots.
		/// </summary>
		private static GameObject[] GetMoveStyleRoots(PlayerMoveStyleProps props)
		{
			if (props == null)
				return Array.Empty<GameObject>();

			return new[] {
				props.bmxFrame,
				props.bmxHandlebars,
				props.bmxWheelF,
				props.bmxWheelR,
				props.bmxGear,
				props.bmxPedalL,
				props.bmxPedalR,
				props.skateboard,
				props.skateR,
				props.skateL,
				props.specialSkateBoard
			};
		}

		/// <summary>
		/// The capture decision printed here mirrors BuildCandidateSet and the config at discovery
		/// time. It does not include the enabled and active checks made at each spawn.
		/// </summary>
		private static void LogRendererCandidates(CharacterVisual visual, List<RendererCandidate> candidates)
		{
			Debug.Log($"[{nameof(AfterimageManager)}] Renderer candidates discovered for '{visual.name}' (movestyle: {visual.moveStyle}):");

			foreach (RendererCandidate candidate in candidates.OrderBy(candidate => GetHierarchyPath(candidate.Renderer.transform)))
			{
				Renderer renderer = candidate.Renderer;
				Mesh mesh = renderer is SkinnedMeshRenderer skinnedMeshRenderer
					? skinnedMeshRenderer.sharedMesh
					: renderer is MeshRenderer meshRenderer
						? meshRenderer.GetComponent<MeshFilter>()?.sharedMesh
						: null;
				string materials = string.Join(", ",
					renderer.sharedMaterials
						.Where(material => material != null)
						.Select(material => material.name));
				bool willBeCaptured = !candidate.IsExcluded && (candidate.IsCharacterMesh ||
						(Plugin.CFG.CaptureMoveStyleMeshes.Value && candidate.IsMoveStyleMesh));

				Debug.Log($"[{nameof(AfterimageManager)}] - {renderer.GetType().Name} '{GetHierarchyPath(renderer.transform)}' " +
					$"(mesh: {mesh?.name ?? "none"}; submeshes: {mesh?.subMeshCount ?? 0}; " +
					$"materials: [{materials}]; enabled: {renderer.enabled}; active: {renderer.gameObject.activeInHierarchy}; " +
					$"character mesh: {candidate.IsCharacterMesh}; movestyle mesh: {candidate.IsMoveStyleMesh}; " +
					$"boostpack excluded: {candidate.IsExcluded}; " +
					$"capture selected: {willBeCaptured})");
			}
		}

		/// <summary>
		/// Inactive children are included, so props that are hidden now are cached and can be
		/// captured once they are shown. In the character hierarchy only skinned renderers count as
		/// character meshes; under move-style roots, skinned and plain mesh renderers both count.
		/// Other renderers are recorded with no flags and appear only in the log.
		/// </summary>
		private static void AddRendererCandidates(GameObject root, Transform characterRoot, bool isCharacterHierarchy, bool isMoveStyleRoot, Dictionary<Renderer, RendererCandidate> detected)
		{
			if (root == null)
				return;

			foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
			{
				bool isCharacterMesh = isCharacterHierarchy && renderer is SkinnedMeshRenderer;
				bool isMoveStyleMesh = isMoveStyleRoot && (renderer is SkinnedMeshRenderer || renderer is MeshRenderer);
				AddRendererCandidate(renderer, isCharacterMesh, isMoveStyleMesh, characterRoot, detected);
			}
		}

		/// <summary>
		/// An existing entry gains flags but never loses them, and keeps its original exclusion
		/// result.
		/// </summary>
		private static void AddRendererCandidate(
			Renderer renderer,
			bool isCharacterMesh,
			bool isMoveStyleMesh,
			Transform characterRoot,
			Dictionary<Renderer, RendererCandidate> detected)
		{
			if (detected.TryGetValue(renderer, out RendererCandidate candidate))
			{
				candidate.IsCharacterMesh |= isCharacterMesh;
				candidate.IsMoveStyleMesh |= isMoveStyleMesh;
			}
			else
			{
				detected.Add(renderer, new RendererCandidate(
					renderer,
					isCharacterMesh,
					isMoveStyleMesh,
					IsWithinJetpackBoostPath(renderer.transform, characterRoot)));
			}
		}

		private static string GetHierarchyPath(Transform transform)
		{
			string path = transform.name;
			while (transform.parent != null)
			{
				transform = transform.parent;
				path = transform.name + "/" + path;
			}

			return path;
		}

		/// <summary>
		/// Walks up from the renderer, including characterRoot itself, looking for a node named
		/// boost under boostPos under jetpack under jetpackPos. Example:
		/// jetpackPos/jetpack/boostPos/boost/flame matches when the walk reaches boost. A null
		/// characterRoot lets the walk run to the scene top.
		/// </summary>
		private static bool IsWithinJetpackBoostPath(Transform rendererTransform, Transform characterRoot)
		{
			for (Transform current = rendererTransform; current != null; current = current.parent)
			{
				if (IsNamed(current, "boost")
					&& IsNamed(current.parent, "boostPos")
					&& IsNamed(current.parent?.parent, "jetpack")
					&& IsNamed(current.parent?.parent?.parent, "jetpackPos"))
				{
					return true;
				}

				if (current == characterRoot)
					break;
			}

			return false;
		}

		/// <summary>
		/// "(Clone)" is removed anywhere in the name, and case is ignored, so "Jetpack(Clone)"
		/// matches "jetpack".
		/// </summary>
		private static bool IsNamed(Transform transform, string expectedName)
			=> transform != null && string.Equals(transform.name.Replace("(Clone)", string.Empty), expectedName, StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// The texture is bound only when the shader declares _CharacterTex and the source has a
		/// main texture. Tiling and offset are copied with it; otherwise the material keeps what
		/// ShaderSettings set.
		/// </summary>
		private static void BindCharacterTexture(Material material, Material sourceMaterial)
		{
			if (!material.HasProperty("_CharacterTex"))
				return;

			if (sourceMaterial == null || sourceMaterial.mainTexture == null)
				return;

			material.SetTexture("_CharacterTex", sourceMaterial.mainTexture);
			material.SetTextureScale("_CharacterTex", sourceMaterial.mainTextureScale);
			material.SetTextureOffset("_CharacterTex", sourceMaterial.mainTextureOffset);
		}

		/// <summary>
		/// Per-spawn values are bound once. Each frame progress is elapsed divided by Lifetime,
		/// clamped. Example: Lifetime 0.55 and elapsed 0.275 give 0.5. A Lifetime of 0 or less
		/// gives progress 1 and ends after the first pass.
		/// </summary>
		private static IEnumerator FadeAndDestroy(
			ActiveAfterimage afterimage,
			AfterimageStyle style,
			float seed,
			float index)
		{
			foreach (CapturedRenderer captured in afterimage.Renderers)
			{
				foreach (ShaderParameterBinder binder in captured.Binders)
				{
					if (style.GradientTexture != null)
						binder.BindTexture(style.GradientTexture);

					binder.BindSpawnInfo(style.Lifetime, style.FadeSpeed, seed, index);
				}
			}

			float elapsed = 0f;
			while (afterimage.IsActive)
			{
				// Culled frames skip parameter updates, but elapsed still advances, so the
				// snapshot ages offscreen.
				bool culled = Plugin.CFG.CullOffscreenAfterimages.Value && IsOffscreen(afterimage.CullBounds);
				if (!culled)
				{
					float progress = style.Lifetime > 0f ? Mathf.Clamp01(elapsed / style.Lifetime) : 1f;
					RefreshPlayerState();
					foreach (CapturedRenderer captured in afterimage.Renderers)
					{
						foreach (ShaderParameterBinder binder in captured.Binders)
						{
							binder.BindFadeProgress(progress);
							binder.BindAge(elapsed);
							if (HasPlayerState)
								binder.BindPlayer(PlayerPos, PlayerSegBottom, PlayerSegTop);
						}
					}
				}

				// Checked after binding, so the last pass writes progress 1 before the snapshot is
				// destroyed. The loop also ends early when eviction or Clear clears IsActive.
				if (elapsed >= style.Lifetime)
					break;

				yield return null;
				// Time.deltaTime is scaled time, so a time scale of 0 freezes the fade.
				elapsed += Time.deltaTime;
			}

			DestroyAfterimage(afterimage);
		}

		/// <summary>
		/// Returns at once when already destroyed. It unlinks the node and destroys the materials
		/// and meshes this class created, then the container. Destroy is deferred until after the
		/// current frame's update, while Clear empties the mesh at once.
		/// </summary>
		private static void DestroyAfterimage(ActiveAfterimage afterimage)
		{
			if (!afterimage.IsActive)
				return;

			afterimage.IsActive = false;
			if (afterimage.Node != null)
			{
				ActiveAfterimages.Remove(afterimage.Node);
				afterimage.Node = null;
			}

			foreach (CapturedRenderer captured in afterimage.Renderers)
			{
				foreach (Material material in captured.Materials)
					UnityEngine.Object.Destroy(material);

				captured.Mesh.Clear();
				UnityEngine.Object.Destroy(captured.Mesh);
			}

			UnityEngine.Object.Destroy(afterimage.GameObject);
		}

		/// <summary>
		/// Recomputes the six frustum planes of Camera.main at most once per frame. A missing
		/// camera is warned about only once for the whole session and makes culling report visible.
		/// </summary>
		private static bool RefreshCameraState()
		{
			if (CameraStateFrame == Time.frameCount)
				return HasCameraFrustum;

			CameraStateFrame = Time.frameCount;
			Camera camera = Camera.main;
			if (camera != null)
			{
				GeometryUtility.CalculateFrustumPlanes(camera, MainCameraFrustum);
				HasCameraFrustum = true;
				return true;
			}

			HasCameraFrustum = false;
			if (!WarnedNoCamera)
			{
				WarnedNoCamera = true;
				Debug.LogWarning($"[{nameof(AfterimageManager)}] Camera.main is null; offscreen culling is inactive until one exists");
			}

			return false;
		}

		/// <summary>
		/// Projects the box extents onto each plane normal to get a radius. The box is offscreen
		/// when its centre lies more than that radius behind any plane. Example: normal (1,0,0),
		/// distance 0, centre x -3, extent x 2 gives -3 &lt; -2, so it is offscreen. Boxes outside
		/// near frustum corners may still count as visible.
		/// </summary>
		private static bool IsOffscreen(Bounds bounds)
		{
			if (!RefreshCameraState())
				return false;

			Vector3 center = bounds.center;
			Vector3 extents = bounds.extents;
			for (int i = 0; i < MainCameraFrustum.Length; i++)
			{
				Plane plane = MainCameraFrustum[i];
				Vector3 n = plane.normal;
				float radius = extents.x * Mathf.Abs(n.x)
					+ extents.y * Mathf.Abs(n.y)
					+ extents.z * Mathf.Abs(n.z);
				float signedDistance = n.x * center.x + n.y * center.y + n.z * center.z + plane.distance;
				if (signedDistance < -radius)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Sequence is left out so an identical re-request is not treated as a change. Float fields
		/// are compared approximately, and shader and texture by Unity object equality.
		/// </summary>
		private static bool AreStylesEqual(AfterimageStyle? a, AfterimageStyle? b)
		{
			if (!a.HasValue && !b.HasValue) return true;
			if (!a.HasValue || !b.HasValue) return false;
			return a.Value.Shader == b.Value.Shader
				&& a.Value.GradientTexture == b.Value.GradientTexture
				&& Mathf.Approximately(a.Value.Interval, b.Value.Interval)
				&& Mathf.Approximately(a.Value.Lifetime, b.Value.Lifetime)
				&& Mathf.Approximately(a.Value.FadeSpeed, b.Value.FadeSpeed)
				&& a.Value.Priority == b.Value.Priority;
		}
	}
}
