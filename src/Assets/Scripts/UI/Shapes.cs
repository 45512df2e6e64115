using System;
using System.Collections.Generic;
using UnityEngine;

namespace Selbevan.Client
{
    /// The world's sprites and materials: art by name from Resources/World, and simple shapes
    /// drawn here, each one world unit across (scale them to the size wanted).
    public static class Shapes
    {
        const int Res = 64;

        static readonly Dictionary<string, Sprite> world = new Dictionary<string, Sprite>();
        static readonly Dictionary<string, Sprite> drawn = new Dictionary<string, Sprite>();
        static Material additive;

        /// A solid white square.
        public static Sprite White => Draw("white", 4, 4, (x, y) => 1f);

        /// A soft round glow, brightest in the middle.
        public static Sprite Glow => Draw("glow", Res, Res, (x, y) =>
        {
            float fall = Mathf.Clamp01(1f - Radius(x, y));
            return fall * fall;
        });

        /// A horizontal beam, bright along its middle line, fading to its long edges.
        public static Sprite Beam => Draw("beam", 16, 16, (x, y) => Mathf.Clamp01(1f - Mathf.Abs(y)));

        /// Four corner brackets around a target.
        public static Sprite Brackets => Draw("brackets", Res, Res, (x, y) =>
        {
            float ax = Mathf.Abs(x), ay = Mathf.Abs(y);
            bool edge = ax > 0.88f || ay > 0.88f;
            bool corner = ax > 0.55f && ay > 0.55f;
            return edge && corner ? 1f : 0f;
        });

        /// A filled square.
        public static Sprite Box => Draw("box", Res, Res, (x, y) => Mathf.Abs(x) < 0.9f && Mathf.Abs(y) < 0.9f ? 1f : 0f);

        /// A triangle pointing along +x.
        public static Sprite Triangle => Draw("triangle", Res, Res, (x, y) => Mathf.Abs(y) <= (1f - x) / 2f ? 1f : 0f);

        /// A diamond.
        public static Sprite Diamond => Draw("diamond", Res, Res, (x, y) => Mathf.Abs(x) + Mathf.Abs(y) <= 1f ? 1f : 0f);

        /// A filled disc.
        public static Sprite Disc => Draw("disc", Res, Res, (x, y) => Radius(x, y) <= 1f ? 1f : 0f);

        /// A ring; `thickness` is a share of the diameter.
        public static Sprite Ring(float thickness)
        {
            float inner = 1f - Mathf.Clamp(thickness, 0.005f, 0.5f) * 2f;
            return Draw("ring" + thickness, Res * 2, Res * 2, (x, y) =>
            {
                float r = Radius(x, y);
                return r <= 1f && r >= inner ? 1f : 0f;
            });
        }

        /// A ring of `dashes` dashes; `thickness` is a share of the diameter.
        public static Sprite DashedRing(float thickness, int dashes)
        {
            float inner = 1f - Mathf.Clamp(thickness, 0.005f, 0.5f) * 2f;
            int count = Mathf.Max(1, dashes);
            return Draw("dashed" + thickness + "/" + count, Res * 2, Res * 2, (x, y) =>
            {
                float r = Radius(x, y);
                float turn = (Mathf.Atan2(y, x) / (2f * Mathf.PI) + 1f) * count;
                return r <= 1f && r >= inner && turn % 1f < 0.5f ? 1f : 0f;
            });
        }

        /// The additive sprite material (its shader tints with "_Color").
        public static Material AdditiveMaterial
        {
            get
            {
                if (additive == null)
                {
                    Shader shader = Resources.Load<Shader>("Shaders/SelbevanAdditive");
                    if (shader == null)
                    {
                        shader = Shader.Find("Sprites/Default");
                    }
                    additive = new Material(shader) { name = "Additive" };
                }
                return additive;
            }
        }

        /// An alpha-blended sprite material showing the texture.
        public static Material SpriteMaterialWith(Texture texture)
        {
            return new Material(Shader.Find("Sprites/Default")) { mainTexture = texture };
        }

        /// World art by name ("ship-lancer", "fx-laser" …) from Resources/World; null when there is none.
        public static Sprite World(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (!world.TryGetValue(name, out Sprite sprite))
            {
                sprite = Resources.Load<Sprite>("World/" + name);
                if (sprite == null)
                {
                    Texture2D texture = Resources.Load<Texture2D>("World/" + name);
                    if (texture != null)
                    {
                        sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                                               new Vector2(0.5f, 0.5f), Mathf.Max(texture.width, texture.height));
                    }
                }
                world[name] = sprite;
            }
            return sprite;
        }

        /// A child object under `parent` showing the sprite (none is fine) in the sorting order,
        /// additive when asked.
        public static SpriteRenderer NewSprite(string name, Transform parent, Sprite sprite, int sortingOrder, bool additive)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.sortingOrder = sortingOrder;
            if (additive)
            {
                renderer.sharedMaterial = AdditiveMaterial;
            }
            return renderer;
        }

        /// Scales the renderer so its sprite's longer side is `size` world units (a missing sprite
        /// counts as one unit).
        public static void Fit(SpriteRenderer renderer, float size)
        {
            float extent = 1f;
            if (renderer.sprite != null)
            {
                Vector3 bounds = renderer.sprite.bounds.size;
                extent = Mathf.Max(bounds.x, bounds.y);
            }
            float scale = extent > 0f ? size / extent : size;
            renderer.transform.localScale = new Vector3(scale, scale, 1f);
        }

        /// Distance from the middle, 1 at the edge.
        static float Radius(float x, float y)
        {
            return Mathf.Sqrt(x * x + y * y);
        }

        /// A white sprite whose alpha the function gives for each pixel (x, y from -1 to 1),
        /// one unit wide; made once per key.
        static Sprite Draw(string key, int width, int height, Func<float, float, float> alpha)
        {
            if (drawn.TryGetValue(key, out Sprite sprite))
            {
                return sprite;
            }
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = key,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            Color32[] pixels = new Color32[width * height];
            for (int j = 0; j < height; j++)
            {
                for (int i = 0; i < width; i++)
                {
                    float x = (i + 0.5f) / width * 2f - 1f;
                    float y = (j + 0.5f) / height * 2f - 1f;
                    pixels[j * width + i] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha(x, y)) * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            sprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), width);
            sprite.name = key;
            drawn[key] = sprite;
            return sprite;
        }
    }
}
