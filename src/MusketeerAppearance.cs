/*
 * Loads embedded art once and then swaps it onto qualifying archers: a 64x126 uniform strip placed
 * in a transparent atlas, a musket mesh with a muzzle point and colour palette read from a binary
 * resource, and a belt-and-pouch mesh built in code. Initialize must run before Attach. If either
 * loader throws, the uniform stays null and Attach does nothing for any soldier. Each attached
 * soldier gets a component that follows the bow's animated pose every LateUpdate, reports the
 * muzzle point, holds a one-shot origin slot, and restores the bow and previous sprite when
 * destroyed. Two Harmony patches keep the uniform in place through animator sprite changes and
 * zero hover on the added equipment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Voxels.TowerDefense;
using Voxels.TowerDefense.SpriteMagic;

namespace BadNorth.Musketeers
{
    // Replaces the Archer's torso strip and bow mesh with a musketeer uniform, a musket and a
    // strap-and-pouch field kit, while preserving the native sprite animator and animation rig.
    internal sealed class MusketeerAppearance : MonoBehaviour
    {
        /// <summary>
        /// Prefix joined to file names to form the manifest resource names of the embedded art.
        /// </summary>
        private const string ArtNamespace = "BadNorth.Musketeers.";
        private const int PartsWidth = 64;
        private const int PartsHeight = 126;
        /// <summary>
        /// The strip occupies atlas rows 128 to 253 and columns 0 to 63, leaving transparent texels
        /// above, below and to the right.
        /// </summary>
        private const int PartsOffsetY = 128;

        private static Sprite uniform;
        private static Mesh musketMesh;
        private static Mesh fieldKitMesh;
        private static Texture2D equipmentPalette;
        private static Material equipmentMaterial;
        /// <summary>
        /// Muzzle point in the musket mesh's local space, read from the resource header;
        /// TryGetMuzzle converts it to world space.
        /// </summary>
        private static Vector3 localMuzzle;
        /// <summary>
        /// Texel-centre U of the first colour appended after the file's colours. With 10 file
        /// colours the palette has 13 texels, so U = 10.5 / 13 ≈ 0.808, the same texel as the strap
        /// colour.
        /// </summary>
        private static float glovePaletteU;
        // Hover is consumed by AgentSelected's shader animation. Clear it on the equipment so it
        // stays rigid when soldiers are selected.
        private static readonly int HoverProperty = Shader.PropertyToID("_Hover");
        /// <summary>
        /// One block reused for every renderer; it is refilled from each renderer before writing.
        /// </summary>
        private static MaterialPropertyBlock equipmentProperties;

        [HarmonyPatch(typeof(AgentSelected), "UpdateHover")]
        private static class KeepEquipmentRigidOnHover
        {
            /// <summary>
            /// As a postfix it runs after UpdateHover, so the zero written here is the last hover
            /// value for that call. Agents without the component are left alone.
            /// </summary>
            private static void Postfix(AgentSelected __instance)
            {
                Agent soldier = __instance.agent;
                var appearance = soldier ? soldier.GetComponent<MusketeerAppearance>() : null;
                if (!appearance) return;
                ClearHover(appearance.musketRenderer);
                ClearHover(appearance.fieldKitRenderer);
            }

            private static void ClearHover(MeshRenderer renderer)
            {
                if (!renderer) return;
                if (equipmentProperties == null) equipmentProperties = new MaterialPropertyBlock();
                // Reading the renderer's current block first keeps its other per-renderer values,
                // so only _Hover changes.
                renderer.GetPropertyBlock(equipmentProperties);
                equipmentProperties.SetFloat(HoverProperty, 0f);
                renderer.SetPropertyBlock(equipmentProperties);
            }
        }

        // The inherited animator changes the torso strip for move, draw and hurt poses. Preserve the
        // native pose while replacing that strip with the tailored uniform.
        [HarmonyPatch(typeof(SpriteAnimator), "SetSprite2")]
        private static class RetainMusketeerUniform
        {
            /// <summary>
            /// Rewriting the ref argument makes the native SetSprite2 apply the uniform. Comparing
            /// against owner.body limits this to the torso animator; other animators under the
            /// soldier keep their sprites.
            /// </summary>
            private static void Prefix(SpriteAnimator __instance, ref Sprite newSprite)
            {
                if (!uniform) return;
                var owner = GameObjectExtensions.GetComponentInParentIncludingInactive<MusketeerAppearance>(__instance.gameObject);
                if (owner && owner.body == __instance) newSprite = uniform;
            }
        }

        /// <summary>
        /// Errors are logged and not rethrown, so a failed load leaves the statics null and every
        /// later Attach returns early.
        /// </summary>
        internal static void Initialize(ManualLogSource logger)
        {
            try
            {
                LoadEquipment();
                uniform = LoadUniform();
                logger.LogInfo("Loaded the native musketeer uniform, musket, and field kit.");
            }
            catch (Exception exception)
            {
                logger.LogError("Could not load the native musketeer art: " + exception);
            }
        }

        private static Sprite LoadUniform()
        {
            // A 2x2 placeholder that LoadImage resizes to the PNG's dimensions.
            var parts = new Texture2D(2, 2, TextureFormat.ARGB32, false, true);
            using (var input = typeof(MusketeerAppearance).Assembly.GetManifestResourceStream(
                ArtNamespace + "PartTex_Musketeer.png"))
            using (var reader = new BinaryReader(input))
            {
                // The size check matters because the SetPixels32 block below expects exactly 64 *
                // 126 pixels.
                if (!ImageConversion.LoadImage(parts, reader.ReadBytes((int)input.Length)) ||
                    parts.width != PartsWidth || parts.height != PartsHeight)
                    throw new InvalidOperationException("Unexpected dimensions for the musketeer parts texture.");
            }

            // The artwork keeps its 64x126 geometry and is placed within a transparent 512x256
            // atlas, so frames that sample pixels next to the strip read transparency.
            var atlas = new Texture2D(512, 256, TextureFormat.ARGB32, false, true)
            {
                name = "Musketeer parts atlas",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            // A fresh Color32 array is all zeros, so every texel outside the strip becomes
            // transparent black.
            atlas.SetPixels32(new Color32[atlas.width * atlas.height]);
            atlas.SetPixels32(0, PartsOffsetY, PartsWidth, PartsHeight, parts.GetPixels32());
            // No mipmaps, and the CPU copy is released, so the atlas cannot be read back from
            // script afterwards.
            atlas.Apply(false, true);
            // The decoded PNG is only a staging copy once its pixels are in the atlas.
            UnityEngine.Object.Destroy(parts);

            // The rect matches the placed region exactly, with a centre pivot, 100 pixels per unit
            // and a full-rect quad.
            var sprite = Sprite.Create(atlas,
                new Rect(0f, PartsOffsetY, PartsWidth, PartsHeight), new Vector2(0.5f, 0.5f), 100f,
                0, SpriteMeshType.FullRect);
            sprite.name = "PartTex_Musketeer";
            return sprite;
        }

        /// <summary>
        /// Resource layout, read with BinaryReader: three floats for the muzzle, an int32 colour
        /// count, an int32 vertex count, one RGB byte triple per colour, then per vertex three
        /// floats and one palette index byte.
        /// </summary>
        private static void LoadEquipment()
        {
            using (var input = typeof(MusketeerAppearance).Assembly.GetManifestResourceStream(
                ArtNamespace + "MusketeerMusket.bytes"))
            using (var reader = new BinaryReader(input))
            {
                localMuzzle = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                int colorCount = reader.ReadInt32(), vertexCount = reader.ReadInt32();
                // The vertex count must be a multiple of three because every three consecutive
                // vertices form one unindexed triangle.
                if (colorCount < 1 || colorCount > 256 || vertexCount < 3 || vertexCount > 60000 || vertexCount % 3 != 0)
                    throw new InvalidOperationException("Malformed musket mesh resource.");

                // Three extra slots follow the file colours: index colorCount for the strap, +1
                // for the pouch, +2 for the flap, matching the indices CreateFieldKit uses.
                var colors = new Color32[colorCount + 3];
                for (int index = 0; index < colorCount; index++) colors[index] = new Color32(
                    reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), 255);
                colors[colorCount] = new Color32(87, 110, 122, 255);
                colors[colorCount + 1] = new Color32(91, 72, 55, 255);
                colors[colorCount + 2] = new Color32(130, 101, 72, 255);
                glovePaletteU = (colorCount + 0.5f) / colors.Length;
                equipmentPalette = new Texture2D(colors.Length, 1, TextureFormat.RGBA32, false)
                {
                    name = "Musketeer equipment palette",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Point
                };
                equipmentPalette.SetPixels32(colors);
                equipmentPalette.Apply(false, true);

                var vertices = new Vector3[vertexCount];
                var paletteUv = new Vector2[vertexCount];
                var triangles = new int[vertexCount];
                for (int index = 0; index < vertexCount; index++)
                {
                    vertices[index] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    // The index byte becomes the centre U of its texel in the one-row
                    // point-filtered palette.
                    paletteUv[index] = new Vector2((reader.ReadByte() + 0.5f) / colors.Length, 0.5f);
                    // No vertex is shared between triangles, so RecalculateNormals gives each face
                    // its own flat normal.
                    triangles[index] = index;
                }
                musketMesh = new Mesh { name = "Line infantry musket" };
                musketMesh.vertices = vertices;
                musketMesh.uv = paletteUv;
                musketMesh.triangles = triangles;
                musketMesh.RecalculateNormals();
                // Passing true marks the mesh no longer readable, so its data cannot be changed
                // from script afterwards.
                musketMesh.UploadMeshData(true);

                fieldKitMesh = CreateFieldKit(colorCount, colors.Length);
            }
        }

        private static Mesh CreateFieldKit(int strapColor, int paletteSize)
        {
            var vertices = new List<Vector3>();
            var paletteUv = new List<Vector2>();
            var triangles = new List<int>();
            // Each quad is the two triangles a-b-c and a-c-d, with four fresh vertices all
            // sampling one palette texel.
            Action<Vector3, Vector3, Vector3, Vector3, int> addQuad = (a, b, c, d, color) =>
            {
                int vertex = vertices.Count;
                vertices.AddRange(new[] { a, b, c, d });
                triangles.AddRange(new[] { vertex, vertex + 1, vertex + 2, vertex, vertex + 2, vertex + 3 });
                var uv = new Vector2((color + 0.5f) / paletteSize, 0.5f);
                paletteUv.AddRange(new[] { uv, uv, uv, uv });
            };

            // Eight points around the waist; y falls from 0.179 at x = -0.071 to 0.133 at x =
            // 0.071, so the belt slopes across the body.
            var belt = new[]
            {
                new Vector3(-0.071f, 0.179f, 0f), new Vector3(-0.053f, 0.173f, -0.031f),
                new Vector3(0f, 0.156f, -0.044f), new Vector3(0.053f, 0.139f, -0.031f),
                new Vector3(0.071f, 0.133f, 0f), new Vector3(0.053f, 0.139f, 0.031f),
                new Vector3(0f, 0.156f, 0.044f), new Vector3(-0.053f, 0.173f, 0.031f)
            };
            const float offset = 0.008f;
            var normal = Vector3.up * offset;
            // The modulo wraps the last segment from belt[7] back to belt[0], closing the loop
            // into a band 2 * 0.008 = 0.016 tall.
            for (int index = 0; index < belt.Length; index++)
            {
                var a = belt[index];
                var b = belt[(index + 1) % belt.Length];
                addQuad(a + normal, b + normal, b - normal, a - normal, strapColor);
            }

            // A box pouch: the back top edge runs outer to inner, depth pushes the front forward,
            // height drops the bottom, and the front top edge is raised by the offset.
            var outer = new Vector3(0.038f, 0.137f, -0.056f);
            var inner = new Vector3(0.078f, 0.137f, -0.048f);
            var height = Vector3.up * 0.026f;
            var depth = new Vector3(-0.006f, 0f, 0.021f);
            var frontOuter = outer + depth;
            var frontInner = inner + depth;
            var topOffset = Vector3.up * offset;
            int pouch = strapColor + 1;
            // Faces in order are back, inner side, outer side, front and bottom, then the top flap
            // in the third appended colour.
            addQuad(outer, inner, inner - height, outer - height, pouch);
            addQuad(inner, frontInner + topOffset, frontInner - height, inner - height, pouch);
            addQuad(frontOuter + topOffset, outer, outer - height, frontOuter - height, pouch);
            addQuad(frontInner + topOffset, frontOuter + topOffset,
                frontOuter - height, frontInner - height, pouch);
            addQuad(outer - height, inner - height, frontInner - height, frontOuter - height, pouch);
            addQuad(frontOuter + topOffset, frontInner + topOffset, inner, outer, strapColor + 2);

            var mesh = new Mesh { name = "Musketeer strap and pouch" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, paletteUv);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.UploadMeshData(true);
            return mesh;
        }

        /// <summary>
        /// Returns with no change when any asset is missing, the agent is not a musketeer, it has
        /// no animator or aimer, it already has the component, or the BowAnim/Bow child lacks a
        /// mesh filter, renderer or material. The existing-component check makes repeat calls
        /// harmless.
        /// </summary>
        internal static void Attach(Archery archer, Transform bowAimer)
        {
            Agent soldier = archer.agent;
            if (!uniform || !musketMesh || !fieldKitMesh || !MusketeersPlugin.IsMusketeer(soldier) ||
                !soldier.spriteAnimator || !bowAimer || soldier.GetComponent<MusketeerAppearance>()) return;
            Transform oldBowAnimation = bowAimer.Find("BowAnim");
            Transform oldBow = oldBowAnimation ? oldBowAnimation.Find("Bow") : null;
            MeshFilter oldBowGeometry = oldBow ? oldBow.GetComponent<MeshFilter>() : null;
            MeshRenderer oldBowVisual = oldBow ? oldBow.GetComponent<MeshRenderer>() : null;
            if (!oldBowGeometry || !oldBowVisual || !oldBowVisual.sharedMaterial) return;

            // Originals are captured before anything is altered so OnDestroy can put them back.
            var owner = soldier.gameObject.AddComponent<MusketeerAppearance>();
            owner.body = soldier.spriteAnimator;
            owner.previousUniform = soldier.spriteAnimator.sprite2;
            owner.oldBowGeometry = oldBowGeometry;
            owner.oldBowRenderer = oldBowVisual;
            owner.oldBowMesh = oldBowGeometry.sharedMesh;
            owner.oldBowVisible = oldBowVisual.enabled;

            // The mount follows the BowAnim transform at the bow's local offset, so the musket
            // copies the bow's animated motion.
            owner.bowPose = oldBowAnimation;
            owner.bowGrip = oldBow.localPosition;

            // Created from the first attached bow's material and then shared by every musketeer,
            // with the palette as its main texture.
            if (!equipmentMaterial)
            {
                equipmentMaterial = new Material(oldBowVisual.sharedMaterial) { name = "Musketeer flat palette" };
                equipmentMaterial.mainTexture = equipmentPalette;
            }
            var mount = new GameObject("Musketeer weapon mount");
            owner.weaponMount = mount.transform;
            owner.weaponMount.SetParent(soldier.transform, false);
            // Positions the mount immediately, before the first LateUpdate.
            owner.SyncWeaponMount();
            var weapon = new GameObject("Musketeer musket") { layer = oldBow.gameObject.layer };
            weapon.transform.SetParent(owner.weaponMount, false);
            weapon.AddComponent<MeshFilter>().sharedMesh = musketMesh;
            owner.musketRenderer = weapon.AddComponent<MeshRenderer>();
            owner.musketRenderer.sharedMaterial = equipmentMaterial;
            owner.reloadPose = weapon.AddComponent<MusketeerReloadPose>();

            var kit = new GameObject("Musketeer strap and pouch") { layer = oldBow.gameObject.layer };
            // The kit goes under the aimer's parent when one exists, otherwise under the soldier
            // root.
            Transform sortingParent = owner.body.aimer ? owner.body.aimer.parent : null;
            kit.transform.SetParent(sortingParent ? sortingParent : soldier.transform, false);
            kit.AddComponent<MeshFilter>().sharedMesh = fieldKitMesh;
            owner.fieldKitRenderer = kit.AddComponent<MeshRenderer>();
            owner.fieldKitRenderer.sharedMaterial = equipmentMaterial;

            // The bow is emptied and hidden instead of destroyed, so OnDestroy can restore it.
            oldBowGeometry.sharedMesh = null;
            oldBowVisual.enabled = false;
            // Goes through the patched method; since body is now set, the prefix keeps the uniform
            // on later pose changes too.
            owner.body.SetSprite2(uniform);
        }

        private Voxels.TowerDefense.SpriteMagic.SpriteAnimator body;
        private Sprite previousUniform;
        private MeshFilter oldBowGeometry;
        private MeshRenderer oldBowRenderer;
        private Mesh oldBowMesh;
        private bool oldBowVisible;
        private Transform bowPose;
        private Vector3 bowGrip;
        private Transform weaponMount;
        private MeshRenderer musketRenderer;
        private MusketeerReloadPose reloadPose;
        private MeshRenderer fieldKitRenderer;
        private Vector3 nextOrigin;
        private bool originPrepared;

        private void LateUpdate() => SyncWeaponMount();

        /// <summary>
        /// Returns false once the bow pose or mount is destroyed, which TryGetMuzzle treats as no
        /// muzzle. The mount's active state mirrors whether BowAnim is active in the hierarchy.
        /// </summary>
        private bool SyncWeaponMount()
        {
            if (!bowPose || !weaponMount) return false;
            weaponMount.SetPositionAndRotation(
                bowPose.TransformPoint(bowGrip), bowPose.rotation);
            bool visible = bowPose.gameObject.activeInHierarchy;
            if (weaponMount.gameObject.activeSelf != visible) weaponMount.gameObject.SetActive(visible);
            return true;
        }

        internal void BeginReload(float readyAt)
        {
            // Does nothing if the reload pose component has been destroyed.
            if (reloadPose) reloadPose.Play(readyAt, equipmentMaterial, glovePaletteU);
        }

        /// <summary>
        /// Arms a one-shot slot; a second call before TakeOrigin overwrites the position.
        /// </summary>
        internal void PrepareOrigin(Vector3 position)
        {
            nextOrigin = position;
            originPrepared = true;
        }

        /// <summary>
        /// Returns true once per PrepareOrigin and clears the flag; later calls return false while
        /// still handing out the last stored position.
        /// </summary>
        internal bool TakeOrigin(out Vector3 position)
        {
            position = nextOrigin;
            bool result = originPrepared;
            originPrepared = false;
            return result;
        }

        /// <summary>
        /// Syncs the mount first so the muzzle matches the current pose even before this frame's
        /// LateUpdate.
        /// </summary>
        internal static bool TryGetMuzzle(Agent soldier, out Vector3 muzzle)
        {
            muzzle = default(Vector3);
            var appearance = soldier ? soldier.GetComponent<MusketeerAppearance>() : null;
            if (!appearance || !appearance.musketRenderer || !appearance.SyncWeaponMount()) return false;
            muzzle = appearance.musketRenderer.transform.TransformPoint(localMuzzle);
            return true;
        }

        private void OnDestroy()
        {
            if (oldBowGeometry) oldBowGeometry.sharedMesh = oldBowMesh;
            if (oldBowRenderer) oldBowRenderer.enabled = oldBowVisible;
            if (weaponMount) Destroy(weaponMount.gameObject);
            if (fieldKitRenderer) Destroy(fieldKitRenderer.gameObject);
            var animator = body;
            // Clearing body first makes the prefix's owner.body check fail, so previousUniform
            // reaches the animator instead of being swapped for the uniform.
            body = null;
            // Skipped when the animator is inactive or destroyed, or when no earlier sprite was
            // recorded.
            if (animator && previousUniform && animator.gameObject.activeInHierarchy)
                animator.SetSprite2(previousUniform);
        }
    }
}
