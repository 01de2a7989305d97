/*
 * Draws a short-lived smoke cloud of four sprites at a muzzle and can be replayed on the same
 * object. Play lazily builds one shared, procedurally drawn puff sprite and the child renderers.
 * It then records the origin, heading, sideways axis and start time, activates the object and
 * draws the first frame at once. LateUpdate moves, scales, rotates and fades each puff from its
 * age, and deactivates the object after Lifetime seconds.
 */
using UnityEngine;

namespace BadNorth.Musketeers {
    sealed class MusketeerMuzzleSmoke : MonoBehaviour {
        /// <summary>
        /// Shared by every instance and built on the first Play.
        /// </summary>
        static Sprite puffSprite;

        internal const float Lifetime = 1.65f;
        readonly SpriteRenderer[] puffs = new SpriteRenderer[4];
        Camera view;
        Vector3 heading;
        Vector3 across;
        float emittedAt;

        internal void Play(Vector3 origin, Vector3 direction, Camera camera) {
            if (!puffSprite) puffSprite = MakePuff();
            for (var i = 0; i < puffs.Length; i++) {
                // Existing renderers are reused, so replaying only fills empty slots and adds no
                // extra children.
                if (puffs[i]) continue;
                var puff = new GameObject("Smoke puff") { layer = gameObject.layer };
                puff.transform.SetParent(transform, false);
                puffs[i] = puff.AddComponent<SpriteRenderer>();
                puffs[i].sprite = puffSprite;
                puffs[i].sortingOrder = 2;
            }
            transform.position = origin;
            heading = direction;
            // A vertical direction gives a zero cross product, so the puffs then get no sideways
            // spread.
            across = Vector3.Cross(Vector3.up, direction).normalized;
            view = camera;
            emittedAt = Time.time;
            gameObject.SetActive(true);
            // Drawing at once keeps the first rendered frame from showing stale positions.
            LateUpdate();
        }

        void LateUpdate() {
            var age = Time.time - emittedAt;
            if (age >= Lifetime) {
                gameObject.SetActive(false);
                return;
            }

            // The puffs billboard toward the camera, with a fixed 45-degree pitch when there is
            // none.
            var face = view ? view.transform.rotation : Quaternion.Euler(45, 0, 0);
            for (var i = 0; i < puffs.Length; i++) {
                // Each puff starts 32 ms after the previous one. For puff 2 at age 0.8, progress
                // is (0.8-0.064)/(1.65-0.064) ≈ 0.464, giving expansion ≈ 0.681 and dispersal ≈
                // 0.713.
                var delay = i * 0.032f;
                var progress = Mathf.Clamp01((age - delay) / (Lifetime - delay));
                var expansion = Mathf.Sqrt(progress);
                var dispersal = 1 - (1 - progress) * (1 - progress);
                // Puffs 0 to 3 sit at -0.066, -0.022, 0.022 and 0.066 across the heading, before
                // scaling by the expansion.
                var sideways = (i - 1.5f) * 0.044f;
                var spriteRenderer = puffs[i];

                spriteRenderer.transform.localPosition = heading * (0.025f + 0.025f * i + (0.16f + 0.024f * i) * dispersal)
                    + across * (sideways * (0.25f + expansion))
                    + Vector3.up * ((0.15f + 0.029f * i) * progress);
                spriteRenderer.transform.rotation = face * Quaternion.AngleAxis(61 * i + 18 * progress, Vector3.forward);
                spriteRenderer.transform.localScale = Vector3.one * (0.34f + 0.06f * i + (0.78f + 0.08f * i) * expansion);
                // After its delay, each later puff fades in over 55 ms, while the first appears at
                // once. Every puff fades out as its progress nears 1.
                var release = i == 0 ? 1 : Mathf.SmoothStep(0, 1, (age - delay) / 0.055f);
                var disperse = 1 - Mathf.SmoothStep(0, 1, progress);
                spriteRenderer.color = new Color(0.83f, 0.81f, 0.76f, 0.6f * release * disperse);
            }
        }

        /// <summary>
        /// Builds a 48×48 alpha mask from the maximum of three soft lobes in -1..1 space. The white
        /// colour lets the renderer's colour tint it, and at 180 pixels per unit the sprite is
        /// about 0.27 units wide at scale 1.
        /// </summary>
        static Sprite MakePuff() {
            const int size = 48;
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++) {
                    var point = new Vector2((x + 0.5f) / size * 2 - 1, (y + 0.5f) / size * 2 - 1);
                    var mass = Mathf.Max(Lobe(point, new Vector2(-0.3f, -0.13f), 0.59f),
                                         Lobe(point, new Vector2(0.32f, -0.14f), 0.57f));
                    mass = Mathf.Max(mass, Lobe(point, new Vector2(-0.03f, 0.26f), 0.62f));
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(mass * 255));
                }

            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) {
                name = "Musketeer smoke puff",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            texture.SetPixels32(pixels);
            // Marking the texture no longer readable frees its CPU copy once it is uploaded.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return Sprite.Create(texture, new Rect(0, 0, size, size), Vector2.one * 0.5f, 180);
        }

        static float Lobe(Vector2 point, Vector2 center, float radius) {
            // Returns 1 within 38% of the radius and falls smoothly to 0 at the radius: for 0.59,
            // full out to about 0.224.
            return 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(radius * 0.38f, radius, (point - center).magnitude));
        }
    }
}
