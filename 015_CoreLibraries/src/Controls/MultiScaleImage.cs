/*
 * Turns a large image file into a cached pyramid of tiles for zooming and computes which tiles
 * make up each zoom level. LoadAsync, or the synchronous constructor, reads the image size and a
 * thumbnail and runs the bundled vips.exe to write tiles into a folder derived from the file's
 * path and last write time. LoadAsync also rotates the source file in place first when Exif data
 * asks for it. After that, GetLevelTiles, GetSizeFromLevel and GetLevelFromSize rebuild the same
 * tile grid in memory from Size, TileSize and TileOverlap, caching one tile list per level.
 */
using CoreLibraries.Common;
using CoreLibraries.Extensions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;

namespace CoreLibraries.Controls
{
    public class MultiScaleImage
    {
        #region Variables

        /// <summary>
        /// Marker for the per-version tiles subfolder; GetFolderTiles also checks for it to spot
        /// images that already sit inside a tiles folder.
        /// </summary>
        private const string ThumbBaseName = ".tb_";
        /// <summary>
        /// Upper bound passed to ImageUtils when the thumbnail is loaded.
        /// </summary>
        private static readonly Size ThumbSize = new Size(800, 800);

        public ImageSource Thumb { get; private set; }
        public Size Size { get; private set; }
        public string Path { get; private set; }
        /// <summary>
        /// Tile lists per zoom level, keyed "Tiles{level}" and filled lazily by GetLevelTiles.
        /// </summary>
        private readonly Dictionary<string, List<Tile>> cache = new Dictionary<string, List<Tile>>();

        /// <summary>
        /// TileSize and TileOverlap are passed to dzsave and reused by GetLevelTiles, so the two
        /// must agree for computed tiles to line up with the files on disk.
        /// </summary>
        public static readonly int TileSize = 400;
        public static readonly int TileOverlap = 4;

        #endregion

        #region Constructors

        /// <summary>
        /// Used only by LoadAsync, which fills the properties step by step.
        /// </summary>
        private MultiScaleImage()
        {

        }

        /// <summary>
        /// Blocking load: reads size and thumbnail, then builds tiles without Exif rotation,
        /// progress or cancellation; a failure in tile creation is not reported.
        /// </summary>
        public MultiScaleImage(string imagePath)
        {
            Path = imagePath;
            var uri = new Uri(imagePath, UriKind.Absolute);
            Size = ImageUtils.GetImageSizeFromUri(uri);
            Thumb = ImageUtils.GetBitmapImageFromUri(uri, ThumbSize, true);
            TryCreateTiles();
        }

        /// <summary>
        /// Runs the vips steps on the default Task.Factory.
        /// </summary>
        public static Task<MultiScaleImage> LoadAsync(string imagePath, IProgress<ProgressStatus> progress = null, CancellationToken cancelToken = default(CancellationToken), Action<Size> onGetSize = null, Action<ImageSource> onGetThumb = null)
        {
            return LoadAsync(imagePath, Task.Factory, progress, cancelToken, onGetSize, onGetThumb);
        }

        /// <summary>
        /// creationFactory runs only the vips work (rotation and tiling), while size and thumbnail
        /// reads go through Task.Run. Returns null if cancelled, if the size is empty, or if tiles
        /// could not be created.
        /// </summary>
        public static async Task<MultiScaleImage> LoadAsync(string imagePath, TaskFactory creationFactory, IProgress<ProgressStatus> progress = null, CancellationToken cancelToken = default(CancellationToken), Action<Size> onGetSize = null, Action<ImageSource> onGetThumb = null)
        {
            var uri = new Uri(imagePath, UriKind.Absolute);
            var result = new MultiScaleImage { Path = imagePath };

            // Existing tiles for this file version skip both rotation and tiling; only size and
            // thumbnail are read again.
            var tileExists = File.Exists(result.FirstTilePath());
            if (!tileExists)
            {
                // First step: apply angle rotation (according Exif metadata)
                var rotation = await Task.Run(() => ImageUtils.GetExifRotationFromPath(uri.LocalPath));
                if (rotation > 0)
                {
                    // Overwrites the source file with a rotated copy, e.g. rotation 90 becomes the
                    // vips angle "d90". It gets no cancellation token, so cancelToken does not
                    // stop it.
                    await creationFactory.StartNew(() => result.TryRotateImage($"d{rotation}", default(CancellationToken)));
                }
            }

            // Second step: get image basic info
            var size = await Task.Run(() => ImageUtils.GetImageSizeFromUri(uri, cancelToken));
            if (cancelToken.IsCancellationRequested || size.IsNullOrEmpty()) return null;
            result.Size = size;
            onGetSize?.Invoke(size);

            var thumb = await Task.Run(() => ImageUtils.GetBitmapImageFromUri(uri, ThumbSize, true, cancelToken));
            if (cancelToken.IsCancellationRequested) return null;
            result.Thumb = thumb;
            onGetThumb?.Invoke(thumb);

            // Third step: create tiles
            if (!tileExists)
            {
                // The tiles folder depends on the file's last write time, so TryCreateTiles works
                // out its own path after any rotation.
                tileExists = await creationFactory.StartNew(() => result.TryCreateTiles(progress, cancelToken));
            }
            if (cancelToken.IsCancellationRequested || !tileExists) return null;

            return result;
        }

        #endregion

        #region File extensions and paths

        /// <summary>
        /// Path of level 0, tile 0_0, used as the marker that a tile set is complete; null when no
        /// tiles folder can be resolved.
        /// </summary>
        private string FirstTilePath()
        {
            var folder = GetFolderTiles(Path);
            if (string.IsNullOrEmpty(folder)) return null;
            return System.IO.Path.Combine(folder, "0", $"0_0{GetTileExtension(Path)}");
        }

        /// <summary>
        /// Example: C:\imgs\a.jpg gives C:\imgs\.a.jpg\.tb_&lt;LastWriteTime ticks&gt;, so editing
        /// the file leads to a new folder instead of stale tiles. When the FolderTiles setting is
        /// set and the image's folder is not reported as its child, that setting replaces C:\imgs.
        /// Paths already containing ".tb_" get no timestamp subfolder.
        /// </summary>
        public static string GetFolderTiles(string fullPath)
        {
            fullPath = FileUtils.GetAbsolutePath(fullPath);
            if (string.IsNullOrEmpty(fullPath)) return null;

            // First calculation returns the root path of the physical folder
            var tilesPath = System.IO.Path.GetDirectoryName(fullPath.TrimEnd('\\'));

            // Store thumbnail versions on specific tiles directory
            var absRootFolder = FileUtils.GetAbsolutePath(AppUtils.GetAppSettingsKey<string>("FolderTiles"));
            if (!string.IsNullOrEmpty(absRootFolder) && !FileUtils.IsPathChild(tilesPath, absRootFolder))
            {
                tilesPath = absRootFolder;
            }

            // Second calculation appends a unique identifier based on file's last modified timestamp
            if (tilesPath.Contains(ThumbBaseName))
            {
                return System.IO.Path.Combine(tilesPath, $".{System.IO.Path.GetFileName(fullPath)}");
            }
            var fileInfo = new FileInfo(FileUtils.GetAbsolutePath(fullPath));
            var fileId = fileInfo.LastWriteTime.Ticks.ToString();
            return System.IO.Path.Combine(tilesPath, $".{System.IO.Path.GetFileName(fullPath)}", ThumbBaseName + fileId);
        }

        /// <summary>
        /// Tiles are written as PNG for .png and .gif sources and as JPEG for everything else; an
        /// empty name gives an empty extension.
        /// </summary>
        private string GetTileExtension(string filename)
        {
            if (string.IsNullOrEmpty(filename)) return string.Empty;
            var ext = System.IO.Path.GetExtension(filename).ToLower();
            if (ext == ".png" || ext == ".gif") return ".png";
            return ".jpg";
        }

        #endregion

        #region Vips conversions

        /// <summary>
        /// Runs vips dzsave into a temp folder, moves the output into the tiles folder, and returns
        /// true only once the first tile is visible there. Any exception yields false.
        /// </summary>
        private bool TryCreateTiles(IProgress<ProgressStatus> progress = null, CancellationToken cancelToken = default(CancellationToken))
        {
            var result = false;
            string tempFilename = null;
            Process proc = null;
            try
            {
                if (cancelToken.IsCancellationRequested) return false;
                var fullPath = FileUtils.GetAbsolutePath(Path);
                if (string.IsNullOrEmpty(fullPath)) return false;
                if (!File.Exists(fullPath)) return false;

                if (progress != null) progress.Report(new ProgressStatus { Status = Path, Percentage = 1 });

                // Only the parent folder is created here; the tiles folder itself comes from
                // moving the vips output.
                var tilesPath = GetFolderTiles(fullPath).TrimEnd('\\');
                var tilesPathRoot = System.IO.Path.GetDirectoryName(tilesPath);
                var tempPath = System.IO.Path.GetTempPath();
                if (!Directory.Exists(tilesPathRoot))
                {
                    Directory.CreateDirectory(tilesPathRoot);
                }

                // Dots are stripped so the base name has no extension; dzsave then writes
                // "<name>_files" and "<name>.dzi" in the temp folder.
                var fileName = $".temp_{System.IO.Path.GetRandomFileName()}".Replace(".", "");
                tempFilename = System.IO.Path.Combine(tempPath, fileName);

                if (!cancelToken.IsCancellationRequested)
                {
                    var suffix = GetTileExtension(fullPath);
                    // Adds JPEG quality 90 to the dzsave suffix.
                    if (suffix.Contains("jpg")) suffix += "[Q=90]";

                    // "--depth onetile" stops the pyramid at the level where the whole image fits
                    // one tile, which matches level 0 in GetLevelTiles.
                    var info = new ProcessStartInfo
                    {
                        FileName = $"{AppDomain.CurrentDomain.BaseDirectory}\\Vips\\vips.exe",
                        Arguments = $"dzsave \"{fullPath}\" {fileName} --depth onetile --tile-size {TileSize} --overlap {TileOverlap} --suffix {suffix}",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WorkingDirectory = tempPath
                    };

                    proc = Process.Start(info);
                    proc.PriorityClass = ProcessPriorityClass.BelowNormal;
                    // Cancelling kills vips and its children so WaitForExit returns early.
                    cancelToken.Register(() => proc?.TryKillProcessTree());
                    proc?.WaitForExit();
                    if (!cancelToken.IsCancellationRequested && FileUtils.TryMove($"{tempFilename}_files", tilesPath, cancelToken))
                    {
                        // After the move, the first tile is polled every 5 ms for up to 5000 ms
                        // before giving up.
                        var waitedMs = 0;
                        var firstTile = new FileInfo(FirstTilePath());
                        while (!firstTile.Exists && waitedMs < 5000)
                        {
                            System.Threading.Thread.Sleep(5);
                            waitedMs += 5;
                            firstTile.Refresh();
                        }
                        result = firstTile.Exists;
                    }
                }
            }
            catch (Exception)
            {
                result = false;
            }
            finally
            {
                // Runs on success, failure and cancellation: ends any vips process still running
                // and removes whatever temp output remains.
                proc?.TryKillProcessTree();
                if (!string.IsNullOrEmpty(tempFilename))
                {
                    FileUtils.TryDelete(tempFilename);
                    FileUtils.TryDelete($"{tempFilename}.dzi");
                    FileUtils.TryDelete($"{tempFilename}_files");
                }
            }
            return result;
        }

        /// <summary>
        /// Writes a rotated copy to a temp file with the source's extension, which vips uses to
        /// choose the output format, then moves it over the original file.
        /// </summary>
        private bool TryRotateImage(string vipAngle, CancellationToken cancelToken = default(CancellationToken))
        {
            var result = false;
            Process proc = null;
            try
            {
                if (cancelToken.IsCancellationRequested) return false;
                var fullPath = FileUtils.GetAbsolutePath(Path);
                if (string.IsNullOrEmpty(fullPath)) return false;
                if (!File.Exists(fullPath)) return false;

                var tempFilename = $"{System.IO.Path.GetTempFileName().LeftToLast(".", false)}{System.IO.Path.GetExtension(fullPath)}";
                var dir = System.IO.Path.GetDirectoryName(tempFilename);

                if (!cancelToken.IsCancellationRequested)
                {
                    var info = new ProcessStartInfo
                    {
                        FileName = $"{AppDomain.CurrentDomain.BaseDirectory}\\Vips\\vips.exe",
                        Arguments = $"rot \"{fullPath}\" \"{tempFilename}\" {vipAngle}",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WorkingDirectory = dir
                    };

                    proc = Process.Start(info);
                    proc.PriorityClass = ProcessPriorityClass.BelowNormal;
                    cancelToken.Register(() => proc?.TryKillProcessTree());
                    proc?.WaitForExit();
                    if (!cancelToken.IsCancellationRequested)
                    {
                        result = FileUtils.TryMove(tempFilename, fullPath);
                    }
                }
            }
            catch (Exception)
            {
                result = false;
            }
            finally
            {
                proc?.TryKillProcessTree();
            }
            return result;
        }

        #endregion

        #region Zooming

        /// <summary>
        /// Number of halvings until the longer side fits in one tile, never below 0. Example:
        /// 3000x2000 gives ceil(log2(7.5)) = 3. Images no larger than TileSize, and an empty Size,
        /// give 0.
        /// </summary>
        public int GetMaxLevel()
        {
            return (int)Math.Max(Math.Ceiling(Math.Log(Math.Max(Size.Width, Size.Height) / TileSize, 2)), 0);
        }

        /// <summary>
        /// Returns the smallest level whose scaled size covers the requested width and height, or
        /// maxLevel if none does. Example: 3000x2000 asked for 700x400 checks level 0 (375x250),
        /// then returns level 1 (750x500).
        /// </summary>
        public int GetLevelFromSize(double width, double height)
        {
            var maxLevel = GetMaxLevel();
            for (int level = 0; level <= maxLevel; level++)
            {
                var ratio = Math.Pow(0.5, maxLevel - level);
                var size = new Size(Math.Ceiling(Size.Width * ratio), Math.Ceiling(Size.Height * ratio));
                if (size.Width >= width && size.Height >= height) return level;
            }
            return maxLevel;
        }

        /// <summary>
        /// The last tile is the bottom-right one, since tiles are added column by column and row by
        /// row, so its corner equals the level's full size. Example: level 3 of 3000x2000 ends at
        /// 2796+204 by 1596+404, which is 3000x2000. An empty Size yields an empty result.
        /// </summary>
        public Size GetSizeFromLevel(int level)
        {
            var maxLevel = GetMaxLevel();
            level = Math.Max(level, 0);
            if (level > 0) level = Math.Min(maxLevel, level);
            var tiles = GetLevelTiles(level);
            if (tiles != null && tiles.Count > 0)
            {
                var lastTile = tiles.Last();
                var width = (int)(lastTile.Point.X + lastTile.Size.Width);
                var height = (int)(lastTile.Point.Y + lastTile.Size.Height);
                return new Size(width, height);
            }
            return new Size();
        }

        /// <summary>
        /// Levels are clamped to 0..maxLevel. Each level is the full size scaled by
        /// 0.5^(maxLevel-level) and rounded up, then cut into TileSize cells; tile files are named
        /// "{col}_{row}" under the level's folder.
        /// </summary>
        public List<Tile> GetLevelTiles(int level)
        {
            var maxLevel = GetMaxLevel();
            level = Math.Max(level, 0);
            if (level > 0) level = Math.Min(maxLevel, level);
            var key = $"Tiles{level}";
            cache.TryGetValue(key, out var result);
            if (result == null || result.Count <= 0)
            {
                result = new List<Tile>();
                var ratio = Math.Pow(0.5, maxLevel - level);
                var newSize = new Size(Math.Ceiling(Size.Width * ratio), Math.Ceiling(Size.Height * ratio));
                var cols = (int)Math.Ceiling(newSize.Width / TileSize);
                var rows = (int)Math.Ceiling(newSize.Height / TileSize);
                var extension = GetTileExtension(Path);
                for (int col = 0; col <= cols - 1; col++)
                {
                    for (int row = 0; row <= rows - 1; row++)
                    {
                        var file = System.IO.Path.Combine(GetFolderTiles(Path), level.ToString(), $"{col}_{row}{extension}");
                        var x = col * TileSize;
                        var y = row * TileSize;
                        var w = (int)Math.Min(newSize.Width - x, TileSize);
                        var h = (int)Math.Min(newSize.Height - y, TileSize);
                        // Overlap is added on each side that has a neighbour. Example: an interior
                        // tile at col 1 starts at x 396 and is 408 wide, while the last column
                        // gets overlap only on its left.
                        if (x > 0)
                        {
                            x -= TileOverlap;
                            w += TileOverlap;
                        }
                        if (col < cols - 1) w += TileOverlap;
                        if (y > 0)
                        {
                            y -= TileOverlap;
                            h += TileOverlap;
                        }
                        if (row < rows - 1) h += TileOverlap;
                        result.Add(new Tile
                        {
                            Path = file,
                            Size = new Size(w, h),
                            Point = new Point(x, y)
                        });
                    }
                }
                cache.Add(key, result);
            }
            return result;
        }

        #endregion
    }
}
