/*
 * Loads branding images from disk into Unity sprites and keeps them for reuse. Each logo getter
 * looks up a fixed path under the root folder. It caches the sprite only when loading succeeds, so
 * a missing logo is looked up and logged again on the next call. Loading images are discovered
 * once from Assets/Loading, decoded in name order and kept in a list that later calls return as
 * is. Clear destroys the cached sprites and their textures and empties every cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace LantaDex.Assets
{
    internal sealed class BrandingAssetCache
    {
        private readonly string root;
        private readonly Action<string> log;
        /// <summary>
        /// Keyed by the root-relative path, with case ignored. Only sprites that loaded
        /// successfully are stored.
        /// </summary>
        private readonly Dictionary<string, Sprite> logoSprites = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Sprite> loadingSprites = new List<Sprite>();
        private readonly List<Texture2D> loadingTextures = new List<Texture2D>();
        /// <summary>
        /// Set before the folder scan begins, so discovery runs at most once per cache, even when
        /// the scan finds nothing or throws.
        /// </summary>
        private bool loadingDiscovered;
        private bool performanceLogged;

        internal BrandingAssetCache(string rootPath, Action<string> logger) { this.root = rootPath; this.log = logger; }

        internal Sprite GetMainLogo()
        {
            Sprite s;
            if (this.logoSprites.TryGetValue("Assets/Logo/main_logo.png", out s)) return s;
            s = this.LoadSprite(Path.Combine(this.root, "Assets/Logo/main_logo.png"), false);
            if (s != null) this.logoSprites["Assets/Logo/main_logo.png"] = s;
            return s;
        }

        internal Sprite GetSubtitleLogo()
        {
            Sprite s;
            if (this.logoSprites.TryGetValue("Assets/Logo/subtitle_logo.png", out s)) return s;
            s = this.LoadSprite(Path.Combine(this.root, "Assets/Logo/subtitle_logo.png"), false);
            if (s != null) this.logoSprites["Assets/Logo/subtitle_logo.png"] = s;
            return s;
        }

        internal IReadOnlyList<Sprite> GetLoadingSprites()
        {
            if (this.loadingDiscovered) return this.loadingSprites;
            this.loadingDiscovered = true;
            string folder = Path.Combine(this.root, "Assets", "Loading");
            var stopwatch = Stopwatch.StartNew();
            string[] files;
            try
            {
                // A missing folder or a failed listing yields no files rather than an error.
                // Sorting full paths ordinally without case gives a stable order, for example
                // 01.png, 02.png, 10.png, 2.png.
                files = Directory.Exists(folder) ? Directory.GetFiles(folder) : Array.Empty<string>();
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception) { files = Array.Empty<string>(); }
            stopwatch.Stop();
            var decode = Stopwatch.StartNew();
            foreach (var file in files)
            {
                var ext = Path.GetExtension(file);
                // Only .png, .jpg and .jpeg files are decoded, matched without case, so photo.JPG
                // is kept and notes.txt is skipped.
                if (!string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase) && !string.Equals(ext, ".jpg", StringComparison.OrdinalIgnoreCase) && !string.Equals(ext, ".jpeg", StringComparison.OrdinalIgnoreCase)) continue;
                var sprite = this.LoadSprite(file, true);
                if (sprite != null) this.loadingSprites.Add(sprite);
            }
            decode.Stop();
            // Logs the time spent listing files, then the time spent decoding, then how many files
            // actually became sprites.
            if (!this.performanceLogged) { this.performanceLogged = true; this.log("[LantaDex] Asset discovery: " + stopwatch.ElapsedMilliseconds + " ms"); this.log("[LantaDex] Image decode/cache: " + decode.ElapsedMilliseconds + " ms"); }
            this.log("[LantaDex] Loading images discovered: " + this.loadingSprites.Count);
            return this.loadingSprites;
        }

        /// <summary>
        /// Reads and decodes one file into a full-size sprite with a centred pivot. It returns null
        /// instead of throwing when the file is missing, unreadable or not decodable. The flag
        /// decides whether the texture is recorded for cleanup.
        /// </summary>
        private Sprite LoadSprite(string path, bool loadingAsset)
        {
            try
            {
                if (!File.Exists(path)) { this.log("[LantaDex] Logo file not found: " + path); return null; }
                this.log("[LantaDex] Logo file found: " + path);
                byte[] bytes = File.ReadAllBytes(path);
                // The 2x2 size is only a placeholder: LoadImage replaces the size and pixels with
                // those of the decoded file.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                texture.name = Path.GetFileName(path);
                if (!texture.LoadImage(bytes)) { UnityEngine.Object.Destroy(texture); this.log("[LantaDex] Failed to load image: " + Path.GetFileName(path)); return null; }
                this.log("[LantaDex] Texture loaded: " + Path.GetFileName(path) + " (" + texture.width + "x" + texture.height + ")");
                var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                sprite.name = texture.name;
                if (loadingAsset) this.loadingTextures.Add(texture);
                return sprite;
            }
            catch (Exception) { this.log("[LantaDex] Failed to load image: " + Path.GetFileName(path)); return null; }
        }

        /// <summary>
        /// Loading textures come from the tracked list, while each logo's texture is read from its
        /// sprite before that sprite is destroyed.
        /// </summary>
        internal void Clear()
        {
            foreach (var sprite in this.loadingSprites) if (sprite != null) UnityEngine.Object.Destroy(sprite);
            foreach (var texture in this.loadingTextures) if (texture != null) UnityEngine.Object.Destroy(texture);
            this.loadingSprites.Clear(); this.loadingTextures.Clear();
            foreach (var sprite in this.logoSprites.Values)
            {
                if (sprite == null) continue;
                var texture = sprite.texture;
                UnityEngine.Object.Destroy(sprite);
                if (texture != null) UnityEngine.Object.Destroy(texture);
            }
            this.logoSprites.Clear();
        }
    }
}
