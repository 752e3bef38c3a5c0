/*
 * Shows floating damage numbers. The static Show finds or creates one host per scene, keyed by
 * scene handle. The host takes a pooled popup (a number over an offset shadow), gives it a random
 * sideways travel and arc, and enables itself. Update moves each active popup along a parabola
 * with a downward drift over 0.65 s and fades it near the end. For lethal hits it also pulses the
 * scale and shifts the colour from a flash to red, then returns the popup to the pool. The host
 * disables itself when none are active, and on destruction it unregisters itself and disposes the
 * pool.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.SceneManagement;

namespace Zombie
{
    internal sealed class ZombieDamagePopups : MonoBehaviour
    {
        private static readonly Color Ink = new(1f, 0.85f, 0.62f);
        private static readonly Color LethalFlash = new(1f, 0.69f, 0.55f);
        private static readonly Color LethalRed = new(0.92f, 0.30f, 0.25f);
        private static readonly Color Shadow = new(0.12f, 0.08f, 0.07f);
        /// <summary>
        /// Static map from scene handle to host; entries are removed in OnDestroy.
        /// </summary>
        private static readonly Dictionary<int, ZombieDamagePopups> ScenePools = new();
        private const float Duration = 0.65f;
        private const int SortingOrder = 520;

        private sealed class Popup
        {
            public Transform Root;
            public TextMesh Number;
            public TextMesh Shadow;
            public Vector3 Origin;
            public float Travel;
            public float ArcHeight;
            public float EndHeight;
            public float Age;
            public float BaseScale;
            public bool Lethal;
        }

        private readonly List<Popup> active = new();
        private readonly System.Random random = new();
        private ObjectPool<Popup> pool;
        private Font font;
        private int sceneHandle;

        public static void Show(Scene scene, Bounds body, int damage, bool lethal)
        {
            // The !popups test also treats a destroyed host that is still in the map as missing,
            // through Unity's object comparison.
            if (!ScenePools.TryGetValue(scene.handle, out ZombieDamagePopups popups) || !popups)
            {
                GameObject root = new("Zombie damage popups");
                // Placing the host in the target scene ties it, and its child popups, to that
                // scene.
                SceneManager.MoveGameObjectToScene(root, scene);
                popups = root.AddComponent<ZombieDamagePopups>();
                popups.sceneHandle = scene.handle;
                ScenePools[scene.handle] = popups;
            }

            popups.Launch(body, damage, lethal);
        }

        private void Awake()
        {
            font = Resources.Load<Font>("PressStart2P");
            // Popups are hidden on release and destroyed when discarded; Launch activates them
            // after Get. The pool checks for double release, starts with capacity 16 and keeps at
            // most 64 inactive popups, destroying any released beyond that.
            pool = new ObjectPool<Popup>(CreatePopup, null, popup => popup.Root.gameObject.SetActive(false),
                popup => Destroy(popup.Root.gameObject), true, 16, 64);
            // The host starts disabled and is enabled only when Launch adds a popup.
            enabled = false;
        }

        private void Launch(Bounds body, int damage, bool lethal)
        {
            Popup popup = pool.Get();
            // A minimum radius of 0.25 keeps the offsets visible for very small bounds.
            float radius = Mathf.Max(body.extents.y, 0.25f);
            popup.Origin = body.center + Vector3.up * (radius * 0.35f);
            // Travels 0.34 to 0.82 units to the left or right, with an even chance of each.
            popup.Travel = Range(0.34f, 0.82f) * (random.Next(2) == 0 ? -1f : 1f);
            popup.ArcHeight = Range(0.38f, 0.62f);
            // A negative value, so the popup ends 55% of the radius below its origin.
            popup.EndHeight = -radius * 0.55f;
            popup.Age = 0f;
            popup.Lethal = lethal;
            popup.Root.position = popup.Origin;
            popup.BaseScale = lethal ? Range(0.97f, 1.05f) : Range(0.9f, 1.12f);
            // Lethal popups start at 1.17 times their base scale, which matches the start of the
            // pulse curve in Update.
            popup.Root.localScale = Vector3.one * popup.BaseScale * (lethal ? 1.17f : 1f);
            popup.Number.text = popup.Shadow.text = damage.ToString(CultureInfo.InvariantCulture);
            popup.Number.color = lethal ? LethalFlash : Ink;
            popup.Shadow.color = Shadow;
            popup.Root.gameObject.SetActive(true);
            active.Add(popup);
            enabled = true;
        }

        private float Range(float min, float max)
        {
            return Mathf.Lerp(min, max, (float)random.NextDouble());
        }

        private void Update()
        {
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int index = active.Count - 1; index >= 0; index--)
            {
                Popup popup = active[index];
                popup.Age += Time.deltaTime;
                float progress = popup.Age / Duration;
                if (progress >= 1f)
                {
                    active.RemoveAt(index);
                    pool.Release(popup);
                    continue;
                }

                // 4h·p(1−p) is zero at both ends and peaks at h when p = 0.5. Example: ArcHeight
                // 0.5 at p = 0.25 gives 0.375, and the linear fall is added on top.
                float arc = 4f * popup.ArcHeight * progress * (1f - progress);
                float fall = popup.EndHeight * progress;
                popup.Root.position = popup.Origin + new Vector3(popup.Travel * progress, arc + fall, 0f);
                // Alpha stays at 1 until progress reaches 0.45, then eases to 0 at the end;
                // halfway through the fade (p = 0.725) it is 0.5.
                float alpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1f, progress));
                if (popup.Lethal)
                {
                    // The scale rises from 1.17 to 1.36 over the first 18% along a quarter sine,
                    // then eases down to 1.02.
                    float pop = progress <= 0.18f
                        ? Mathf.Lerp(1.17f, 1.36f, Mathf.Sin(progress / 0.18f * Mathf.PI * 0.5f))
                        : Mathf.SmoothStep(1.36f, 1.02f, Mathf.InverseLerp(0.18f, 1f, progress));
                    popup.Root.localScale = Vector3.one * popup.BaseScale * pop;
                }
                // Lethal text turns from the flash colour to red between 24% and 68% of its life.
                Color color = popup.Lethal
                    ? Color.Lerp(LethalFlash, LethalRed, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.24f, 0.68f, progress)))
                    : Ink;
                color.a = alpha;
                popup.Number.color = color;
                popup.Shadow.color = new Color(Shadow.r, Shadow.g, Shadow.b, alpha);
            }

            enabled = active.Count > 0;
        }

        private Popup CreatePopup()
        {
            GameObject root = new("Damage popup");
            Transform popupTransform = root.transform;
            // Popups are parented under the host, so they stay in its scene and are destroyed with
            // it.
            popupTransform.SetParent(transform, false);
            return new Popup
            {
                Root = popupTransform,
                Shadow = CreateText(popupTransform, "Shadow", new Vector3(0.035f, -0.045f), SortingOrder),
                Number = CreateText(popupTransform, "Amount", Vector3.zero, SortingOrder + 1)
            };
        }

        private TextMesh CreateText(Transform parent, string label, Vector3 offset, int sortingOrder)
        {
            GameObject child = new(label);
            child.transform.SetParent(parent, false);
            child.transform.localPosition = offset;
            TextMesh text = child.AddComponent<TextMesh>();
            text.font = font;
            text.anchor = TextAnchor.MiddleCenter;
            text.alignment = TextAlignment.Center;
            text.fontSize = 32;
            text.characterSize = 0.11f;
            MeshRenderer renderer = child.GetComponent<MeshRenderer>();
            // The renderer uses the font's own material so the glyph texture matches the text
            // mesh.
            renderer.sharedMaterial = font.material;
            renderer.sortingOrder = sortingOrder;
            return text;
        }

        private void OnDestroy()
        {
            ScenePools.Remove(sceneHandle);
            pool.Dispose();
        }
    }
}
