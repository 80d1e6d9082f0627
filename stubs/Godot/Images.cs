// Stand-in for the Godot engine API (no renderer): resources, images and textures. Resource,
// Image (pixels kept as colours; create, fill, set/get pixel, copy; PNG/JPEG
// read through StbImageSharp and written through StbImageWriteSharp), Texture2D,
// ImageTexture, CompressedTexture2D (a texture read from an image file), ViewportTexture (the
// viewport's 2D controls composed into an image: background, ColorRects, TextureRects,
// TextureButtons and button icons, tinted by Modulate; no text, no 3D), Bitmap (click masks),
// ResourceLoader (res:// files mapped through ProjectSettings) and ProjectSettings.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Godot
{
    public partial class Resource : GodotObject
    {
        public string ResourcePath { get; set; } = "";
        public event Action Changed;
        public void EmitChanged() => Changed?.Invoke();
        /// <summary>A shallow copy (an Image copies its pixels).</summary>
        public virtual Resource Duplicate(bool subresources = false)
        {
            // The subresources argument is ignored and the copy is shallow, so any arrays or
            // resources a subclass holds are shared with the original; in Godot, passing true also
            // duplicates nested resources.
            var r = (Resource)MemberwiseClone();
            r.ResourcePath = "";
            return r;
        }
    }

    public partial class Image : Resource
    {
        public enum Format
        {
            L8 = 0, La8 = 1, R8 = 2, Rg8 = 3, Rgb8 = 4, Rgba8 = 5, Rgba4444 = 6, Rgb565 = 7,
            Rf = 8, Rgf = 9, Rgbf = 10, Rgbaf = 11, Rh = 12, Rgh = 13, Rgbh = 14, Rgbah = 15,
        }

        private int _width;
        private int _height;
        private Format _format = Format.Rgba8;
        private Color[] _pixels = Array.Empty<Color>();

        /// <summary>A blank (transparent black) image.</summary>
        public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
        {
            // This stub throws on a zero or negative size and ignores useMipmaps, unlike Godot,
            // which reports an engine error instead of throwing and allocates mipmap levels when
            // asked.
            if (width <= 0 || height <= 0) throw new ArgumentException("Image size must be positive.");
            var img = new Image();
            img.SetData(width, height, format, new Color[width * height]);
            return img;
        }

        /// <summary>Reads a PNG, JPEG, BMP or TGA file (res:// and user:// paths are mapped). Null if it can't be read.</summary>
        public static Image LoadFromFile(string path)
        {
            var img = new Image();
            return img.Load(path) == Error.Ok ? img : null;
        }

        public Error Load(string path)
        {
            if (!ProjectSettings.TryReadAllBytes(path, out var bytes))
            {
                GD.PushError($"Error opening file '{path}'.");
                return Error.FileNotFound;
            }
            var e = LoadFromBuffer(bytes);
            if (e == Error.Ok) ResourcePath = path;
            return e;
        }

        private Error LoadFromBuffer(byte[] buffer)
        {
            try
            {
                var info = StbImageSharp.ImageInfo.FromStream(new MemoryStream(buffer));
                // Decoding goes through StbImageSharp, so this stub reads only the formats that
                // library decodes; a WebP file fails here and returns FileCorrupt, unlike Godot,
                // which loads WebP.
                var res = StbImageSharp.ImageResult.FromMemory(buffer, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                var fmt = info?.ColorComponents switch
                {
                    StbImageSharp.ColorComponents.Grey => Format.L8,
                    StbImageSharp.ColorComponents.GreyAlpha => Format.La8,
                    StbImageSharp.ColorComponents.RedGreenBlue => Format.Rgb8,
                    _ => Format.Rgba8,
                };
                var px = new Color[res.Width * res.Height];
                for (int i = 0; i < px.Length; i++)
                    px[i] = Color.Color8(res.Data[i * 4], res.Data[i * 4 + 1], res.Data[i * 4 + 2], res.Data[i * 4 + 3]);
                SetData(res.Width, res.Height, fmt, px);
                return Error.Ok;
            }
            catch (Exception e)
            {
                GD.PushError("Error loading image: " + e.Message);
                return Error.FileCorrupt;
            }
        }

        private void SetData(int width, int height, Format format, Color[] pixels)
        {
            _width = width; _height = height; _format = format; _pixels = pixels;
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = Stored(_pixels[i]);
            EmitChanged();
        }

        public int GetWidth() => _width;
        public int GetHeight() => _height;
        public Vector2I GetSize() => new(_width, _height);
        public Format GetFormat() => _format;
        public bool IsEmpty() => _width == 0 || _height == 0;

        public Color GetPixel(int x, int y) { Check(x, y); return _pixels[y * _width + x]; }
        public void SetPixel(int x, int y, Color color) { Check(x, y); _pixels[y * _width + x] = Stored(color); }

        public void Fill(Color color)
        {
            var c = Stored(color);
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = c;
        }

        public void CopyFrom(Image src)
        {
            _width = src._width; _height = src._height; _format = src._format; _pixels = (Color[])src._pixels.Clone();
        }

        public override Resource Duplicate(bool subresources = false)
        {
            var img = new Image();
            img.CopyFrom(this);
            return img;
        }

        public Error SavePng(string path) => Save(path, (w, s) => w.WritePng(Bytes(out var c), _width, _height, c, s));

        /// <summary>JPEG at a quality from 0.01 to 1 (the alpha channel is dropped).</summary>
        public Error SaveJpg(string path, float quality = 0.75f) =>
            Save(path, (w, s) => w.WriteJpg(Rgb(), _width, _height, StbImageWriteSharp.ColorComponents.RedGreenBlue, s,
                Math.Clamp((int)MathF.Round(quality * 100f), 1, 100)));

        private Error Save(string path, Action<StbImageWriteSharp.ImageWriter, Stream> write)
        {
            if (IsEmpty()) return Error.InvalidParameter;
            try
            {
                var file = ProjectSettings.GlobalizePath(path);
                var dir = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) return Error.FileBadPath;
                using var fs = File.Create(file);
                write(new StbImageWriteSharp.ImageWriter(), fs);
                return Error.Ok;
            }
            catch (UnauthorizedAccessException) { return Error.FileNoPermission; }
            catch (IOException) { return Error.FileCantWrite; }
        }

        private byte[] Bytes(out StbImageWriteSharp.ColorComponents comps)
        {
            bool alpha = _format is Format.La8 or Format.Rgba8 or Format.Rgba4444 or Format.Rgbaf or Format.Rgbah;
            comps = alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue;
            int n = alpha ? 4 : 3;
            var data = new byte[_pixels.Length * n];
            for (int i = 0; i < _pixels.Length; i++)
            {
                var p = _pixels[i];
                data[i * n] = (byte)p.R8; data[i * n + 1] = (byte)p.G8; data[i * n + 2] = (byte)p.B8;
                if (alpha) data[i * n + 3] = (byte)p.A8;
            }
            return data;
        }

        private byte[] Rgb()
        {
            var data = new byte[_pixels.Length * 3];
            for (int i = 0; i < _pixels.Length; i++)
            {
                var p = _pixels[i];
                data[i * 3] = (byte)p.R8; data[i * 3 + 1] = (byte)p.G8; data[i * 3 + 2] = (byte)p.B8;
            }
            return data;
        }

        private void Check(int x, int y)
        {
            // Out-of-range coordinates throw here, unlike Godot, which prints an error and skips
            // the write, or returns a default colour from GetPixel.
            if (x < 0 || y < 0 || x >= _width || y >= _height)
                throw new ArgumentOutOfRangeException($"Pixel ({x}, {y}) is outside the {_width}x{_height} image.");
        }

        /// <summary>A colour as this format keeps it: 8-bit steps, missing channels dropped.</summary>
        private Color Stored(Color c)
        {
            static float Q(float v) => MathF.Round(Math.Clamp(v, 0f, 1f) * 255f) / 255f;
            switch (_format)
            {
                case Format.L8: { var l = Q(c.R); return new Color(l, l, l, 1f); }
                case Format.La8: { var l = Q(c.R); return new Color(l, l, l, Q(c.A)); }
                case Format.R8: return new Color(Q(c.R), 0f, 0f, 1f);
                case Format.Rg8: return new Color(Q(c.R), Q(c.G), 0f, 1f);
                case Format.Rgb8: return new Color(Q(c.R), Q(c.G), Q(c.B), 1f);
                case Format.Rgba8: return new Color(Q(c.R), Q(c.G), Q(c.B), Q(c.A));
                case Format.Rf: case Format.Rh: return new Color(c.R, 0f, 0f, 1f);
                case Format.Rgf: case Format.Rgh: return new Color(c.R, c.G, 0f, 1f);
                // Float and half formats keep full precision here, and Rgb565 keeps full-precision
                // channels too; in Godot, Rgb565 stores 5, 6 and 5 bits, and half formats keep
                // only 16-bit precision.
                case Format.Rgbf: case Format.Rgbh: case Format.Rgb565: return new Color(c.R, c.G, c.B, 1f);
                // Rgba4444 falls through unchanged here, unlike Godot, which stores four bits per
                // channel.
                default: return c;
            }
        }
    }

    public partial class Texture : Resource { }

    public partial class Texture2D : Texture
    {
        public virtual int GetWidth() => 0;
        public virtual int GetHeight() => 0;
        public Vector2 GetSize() => new(GetWidth(), GetHeight());
        public virtual bool HasAlpha() => false;
        /// <summary>A copy of the texture's pixels.</summary>
        public virtual Image GetImage() => null;
    }

    /// <summary>A texture made from an Image in code.</summary>
    public partial class ImageTexture : Texture2D
    {
        private Image _image;

        public static ImageTexture CreateFromImage(Image image)
        {
            if (image == null || image.IsEmpty()) { GD.PushError("Invalid image: cannot create a texture from it."); return null; }
            var t = new ImageTexture();
            t.SetImage(image);
            return t;
        }

        public void SetImage(Image image) => _image = (Image)image.Duplicate();
        public override int GetWidth() => _image?.GetWidth() ?? 0;
        public override int GetHeight() => _image?.GetHeight() ?? 0;
        public override bool HasAlpha() => _image != null && _image.GetFormat() is Image.Format.La8 or Image.Format.Rgba8;
        public override Image GetImage() => (Image)_image?.Duplicate();
    }

    /// <summary>A texture read from an image file, as ResourceLoader gives for .png and .jpg.</summary>
    public partial class CompressedTexture2D : Texture2D
    {
        private Image _image;
        public string LoadPath { get; private set; } = "";

        public Error Load(string path)
        {
            var img = new Image();
            var e = img.Load(path);
            if (e != Error.Ok) return e;
            _image = img;
            LoadPath = path;
            ResourcePath = path;
            return Error.Ok;
        }

        public override int GetWidth() => _image?.GetWidth() ?? 0;
        public override int GetHeight() => _image?.GetHeight() ?? 0;
        public override bool HasAlpha() => _image != null && _image.GetFormat() is Image.Format.La8 or Image.Format.Rgba8;
        public override Image GetImage() => (Image)_image?.Duplicate();
    }

    /// <summary>
    /// What a viewport shows. There is no renderer: GetImage composes the viewport's visible 2D
    /// controls in tree order (later on top) over the clear colour, each tinted by its Modulate
    /// chain and SelfModulate: ColorRects are filled, TextureRects and TextureButtons draw their
    /// texture at native size at their global position, Buttons draw their icon. Text and 3D are
    /// not drawn.
    /// </summary>
    public partial class ViewportTexture : Texture2D
    {
        private readonly Viewport _viewport;
        /// <summary>The project's default clear colour.</summary>
        public static Color ClearColor { get; set; } = new(0.3f, 0.3f, 0.3f);

        public ViewportTexture() { }
        internal ViewportTexture(Viewport viewport) { _viewport = viewport; }

        public override int GetWidth() => _viewport?.PixelSize.X ?? 0;
        public override int GetHeight() => _viewport?.PixelSize.Y ?? 0;
        public override bool HasAlpha() => _viewport?.TransparentBg ?? false;

        public override Image GetImage()
        {
            if (_viewport == null) return null;
            var size = _viewport.PixelSize;
            var img = Image.CreateEmpty(size.X, size.Y, false, Image.Format.Rgba8);
            if (!_viewport.TransparentBg) img.Fill(ClearColor);
            Draw(img, _viewport, Colors.White);
            return img;
        }

        private static void Draw(Image img, Node node, Color inherited)
        {
            foreach (var child in node.GetChildren())
            {
                if (child is Viewport) continue;                  // its own surface
                if (child is CanvasLayer layer && !layer.Visible) continue;
                var tint = inherited;
                if (child is CanvasItem ci)
                {
                    if (!ci.Visible) continue;
                    tint = inherited * ci.Modulate;
                    if (child is Control c) DrawControl(img, c, tint * ci.SelfModulate);
                }
                Draw(img, child, tint);
            }
        }

        private static void DrawControl(Image img, Control c, Color tint)
        {
            var at = c.GlobalPosition;
            Texture2D tex = c switch
            {
                TextureRect tr => tr.Texture,
                TextureButton tb => tb.ShownTexture(),
                Button b => b.Icon,
                _ => null,
            };
            if (c is ColorRect cr)
            {
                var s = cr.Size;
                var col = cr.Color * tint;
                for (int y = Math.Max(0, (int)at.Y); y < Math.Min(img.GetHeight(), (int)(at.Y + s.Y)); y++)
                    for (int x = Math.Max(0, (int)at.X); x < Math.Min(img.GetWidth(), (int)(at.X + s.X)); x++)
                        img.SetPixel(x, y, img.GetPixel(x, y).Blend(col));
            }
            var src = tex?.GetImage();
            if (src == null) return;
            int ox = (int)MathF.Round(at.X), oy = (int)MathF.Round(at.Y);
            for (int y = 0; y < src.GetHeight(); y++)
            {
                int dy = oy + y;
                if (dy < 0 || dy >= img.GetHeight()) continue;
                for (int x = 0; x < src.GetWidth(); x++)
                {
                    int dx = ox + x;
                    if (dx < 0 || dx >= img.GetWidth()) continue;
                    img.SetPixel(dx, dy, img.GetPixel(dx, dy).Blend(src.GetPixel(x, y) * tint));
                }
            }
        }
    }

    /// <summary>A grid of bits, such as a button's click mask.</summary>
    public partial class Bitmap : Resource
    {
        private int _width;
        private int _height;
        private bool[] _bits = Array.Empty<bool>();

        public void Create(Vector2I size)
        {
            _width = size.X; _height = size.Y; _bits = new bool[Math.Max(0, size.X * size.Y)];
        }

        /// <summary>A bit is set where the image's alpha is above the threshold.</summary>
        public void CreateFromImageAlpha(Image image, float threshold = 0.1f)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));
            Create(image.GetSize());
            for (int y = 0; y < _height; y++)
                for (int x = 0; x < _width; x++)
                    _bits[y * _width + x] = image.GetPixel(x, y).A > threshold;
        }

        public bool GetBit(int x, int y) => x >= 0 && y >= 0 && x < _width && y < _height && _bits[y * _width + x];
        public Vector2I GetSize() => new(_width, _height);
    }

    /// <summary>Loads resources by path: images as CompressedTexture2D, .ogg as AudioStreamOggVorbis.</summary>
    public static class ResourceLoader
    {
        public enum CacheMode { Reuse = 1, Replace = 2, ReplaceDeep = 4 }

        private static readonly Dictionary<string, Resource> Cache = new(StringComparer.Ordinal);

        public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class =>
            Load(path, typeHint, cacheMode) as T;

        /// <summary>The resource at path, or null (with an error printed) when no file backs it.</summary>
        public static Resource Load(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse)
        {
            var key = ProjectSettings.LocalizePath(path);
            lock (Cache)
                if (cacheMode == CacheMode.Reuse && Cache.TryGetValue(key, out var hit)) return hit;
            if (!ProjectSettings.FileExists(path))
            {
                GD.PushError($"Resource file not found: {path}" + (typeHint != null ? $" (expected type: {typeHint})" : ""));
                return null;
            }
            Resource res;
            // The loader is picked by file extension alone, and typeHint only adds to the error
            // message; in Godot, the hint helps choose the loader.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                // Image files are read raw from disk or a pack, unlike Godot, which loads the
                // imported version of the file rather than its source.
                case ".png": case ".jpg": case ".jpeg": case ".bmp": case ".tga": case ".webp":
                    var tex = new CompressedTexture2D();
                    res = tex.Load(path) == Error.Ok ? tex : null;
                    break;
                case ".ogg":
                    res = ProjectSettings.TryReadAllBytes(path, out var bytes) ? AudioStreamOggVorbis.LoadFromBuffer(bytes) : null;
                    break;
                default:
                    GD.PushError($"No loader found for resource: {path}");
                    return null;
            }
            if (res == null) return null;
            res.ResourcePath = key;
            if (cacheMode is CacheMode.Reuse or CacheMode.Replace or CacheMode.ReplaceDeep)
                lock (Cache) Cache[key] = res;
            return res;
        }
    }

    /// <summary>
    /// Project paths. res:// maps to ResourceRoot (a stand-in setting, the program's folder by
    /// default) and to every pack loaded with LoadResourcePack (a folder or a .zip whose contents
    /// sit at res://; later packs win). user:// maps to UserRoot.
    /// </summary>
    public static class ProjectSettings
    {
        private static readonly List<string> Packs = new();

        /// <summary>Stand-in setting: the folder res:// stands for.</summary>
        public static string ResourceRoot { get; set; } = AppContext.BaseDirectory;
        /// <summary>Stand-in setting: the folder user:// stands for.</summary>
        public static string UserRoot { get; set; } = Path.Combine(Path.GetTempPath(), "godot-standin-user");

        /// <summary>Mounts a folder or a .zip at res://. False when it does not exist.</summary>
        public static bool LoadResourcePack(string pack, bool replaceFiles = true, int offset = 0)
        {
            // The offset argument is ignored, and a plain folder is accepted as a pack, unlike
            // Godot, which reads a .pck or .zip starting at that offset.
            var p = GlobalizePath(pack);
            if (!Directory.Exists(p) && !File.Exists(p)) return false;
            lock (Packs)
            {
                if (replaceFiles) Packs.Add(p); else Packs.Insert(0, p);
            }
            return true;
        }

        public static string GlobalizePath(string path)
        {
            if (path == null) return null;
            if (path.StartsWith("res://", StringComparison.Ordinal))
            {
                var rel = path.Substring(6);
                lock (Packs)
                    for (int i = Packs.Count - 1; i >= 0; i--)
                        if (Directory.Exists(Packs[i]) && File.Exists(Path.Combine(Packs[i], rel))) return Path.GetFullPath(Path.Combine(Packs[i], rel));
                return Path.GetFullPath(Path.Combine(ResourceRoot, rel));
            }
            if (path.StartsWith("user://", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(UserRoot);
                return Path.GetFullPath(Path.Combine(UserRoot, path.Substring(7)));
            }
            return path;
        }

        public static string LocalizePath(string path)
        {
            if (path == null || path.Contains("://", StringComparison.Ordinal)) return path;
            var full = Path.GetFullPath(path);
            var root = Path.GetFullPath(ResourceRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.Ordinal) ? "res://" + full.Substring(root.Length).Replace('\\', '/') : full;
        }

        internal static bool FileExists(string path) => TryRead(path, out _, false);
        internal static bool TryReadAllBytes(string path, out byte[] bytes) => TryRead(path, out bytes, true);

        private static bool TryRead(string path, out byte[] bytes, bool read)
        {
            bytes = null;
            if (string.IsNullOrEmpty(path)) return false;
            string file;
            if (path.StartsWith("res://", StringComparison.Ordinal))
            {
                var rel = path.Substring(6).Replace('\\', '/');
                List<string> packs;
                lock (Packs) packs = Packs.ToList();
                for (int i = packs.Count - 1; i >= 0; i--)
                {
                    if (Directory.Exists(packs[i]))
                    {
                        var f = Path.Combine(packs[i], rel);
                        if (!File.Exists(f)) continue;
                        if (read) bytes = File.ReadAllBytes(f);
                        return true;
                    }
                    using var zip = ZipFile.OpenRead(packs[i]);
                    var entry = zip.GetEntry(rel);
                    if (entry == null) continue;
                    if (read)
                    {
                        using var s = entry.Open();
                        using var ms = new MemoryStream();
                        s.CopyTo(ms);
                        bytes = ms.ToArray();
                    }
                    return true;
                }
                file = Path.Combine(ResourceRoot, rel);
            }
            else file = GlobalizePath(path);
            if (!File.Exists(file)) return false;
            if (read) bytes = File.ReadAllBytes(file);
            return true;
        }
    }
}
