/*
 * Turns image URLs into frozen WPF ImageSources, backed by a weak in-memory cache, a map of
 * downloads in progress and a folder of cached files on disk. A call first looks in the weak
 * cache, then joins a pending task for the same url, and otherwise registers a new download task.
 * That task reuses a non-empty cache file or downloads and writes one, then decodes webp through
 * SkiaSharp and other formats through BitmapFrame. Failures are reported to telemetry and yield
 * null, and a file that fails to decode is deleted. Two helpers load packaged images from the
 * application's img resource folder.
 */
using Cls;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Launcher.Services;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace Launcher
{
    public static class ImageService
    {
        /// <summary>
        /// One client is shared by every download, and each request carries its full url.
        /// </summary>
        private static readonly RestClient _imageClient = new RestClient();

        /// <summary>
        /// Weak references let decoded images be collected when nothing else holds them; dead
        /// entries are dropped on lookup or when the map is pruned.
        /// </summary>
        private static readonly Dictionary<string, WeakReference<ImageSource>> _imageCache = new();
        private static readonly object _imageCacheLock = new();

        /// <summary>
        /// Keyed by url so that concurrent callers for the same image await one task instead of
        /// downloading twice.
        /// </summary>
        private static readonly Dictionary<string, Task<ImageSource>> _pendingDownloads = new();
        private static readonly object _pendingLock = new();

        /// <summary>
        /// A null or empty url yields a completed task with null, and a live cache hit yields a
        /// completed task with the cached image.
        /// </summary>
        public static Task<ImageSource> GetImageSourceFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return Task.FromResult<ImageSource>(null);

            lock (_imageCacheLock)
            {
                if (_imageCache.TryGetValue(url, out var weakRef))
                {
                    if (weakRef.TryGetTarget(out var cached))
                        return Task.FromResult(cached);
                    // The image was collected, so the entry is removed and the lookup falls
                    // through to a download or a pending task.
                    _imageCache.Remove(url);
                }
            }

            // The two locks are taken one after the other, so a download that finishes between
            // them leads to a new task, which then finds its file on disk.
            lock (_pendingLock)
            {
                if (_pendingDownloads.TryGetValue(url, out var pending))
                    return pending;

                var task = GetImageSourceFromUrlCore(url);
                _pendingDownloads[url] = task;
                return task;
            }
        }

        /// <summary>
        /// Wraps the inner load so the url is taken out of the pending map once it completes,
        /// whether with an image, null or an exception, letting later calls try again.
        /// </summary>
        private static async Task<ImageSource> GetImageSourceFromUrlCore(string url)
        {
            try
            {
                return await GetImageSourceFromUrlInner(url);
            }
            finally
            {
                lock (_pendingLock)
                {
                    _pendingDownloads.Remove(url);
                }
            }
        }

        private static async Task<ImageSource> GetImageSourceFromUrlInner(string url)
        {
            // Only the last path segment names the cache file. For "…/art/cover.v2.png" the name
            // "cover.v2" is hashed and "png" is kept, giving Md5("cover.v2") + ".png". Urls that
            // share that segment share one cache file; the query string is not part of it.
            string[] parts = url.Split('?')[0].Split("/");
            string[] namedata_ = parts[^1].Split(".");
            // A last segment with no dot, such as "…/cover", has no extension and returns null
            // without any request.
            if (namedata_.Length < 2)
            {
                return null;
            }

            string new_name_start = string.Join('.', namedata_[..^1]);
            string named_ = Cls.Any.Functions.Md5(new_name_start) + "." + namedata_[^1];

            string file_name_full = System.IO.Path.Combine(Cls.Any.Functions.PathCache, named_);
            string extension = namedata_[^1];

            // File access, download and decoding run on the thread pool, so the result must be
            // frozen before another thread can use it.
            ImageSource result = await Task.Run<ImageSource>(async () =>
            {
                if (!Directory.Exists(Cls.Any.Functions.PathCache))
                {
                    Directory.CreateDirectory(Cls.Any.Functions.PathCache);
                }

                string imagesource_ = "";
                bool from_cache = false;

                // A zero-length file counts as missing, so an earlier empty write does not block a
                // fresh download.
                if (File.Exists(file_name_full) && new FileInfo(file_name_full).Length > 0)
                {
                    imagesource_ = file_name_full;
                    from_cache = true;
                }
                else
                {
                    if (File.Exists(file_name_full))
                    {
                        // A failed delete is ignored because the later write replaces the file's
                        // contents anyway.
                        try { File.Delete(file_name_full); } catch { }
                    }

                    try
                    {
                        var req_ = new RestRequest(url, Method.Get);
                        SentryTelemetry.AddNetworkBreadcrumb(
                            "asset.image",
                            url,
                            "request",
                            data: new Dictionary<string, string> { ["extension"] = extension, ["cache_file"] = named_ });

                        var response = await _imageClient.ExecuteGetAsync(req_);
                        var data = response.RawBytes;

                        // Nothing is written on an HTTP error, so the next call for this url tries
                        // the network again.
                        if (!response.IsSuccessStatusCode)
                        {
                            SentryTelemetry.CaptureDownloadFailure(
                                "asset.image",
                                url,
                                "http_error",
                                response,
                                response.ErrorException,
                                new Dictionary<string, string>
                                {
                                    ["extension"] = extension,
                                    ["cache_file"] = named_,
                                    ["content_length"] = data?.Length.ToString()
                                },
                                TimeSpan.FromMinutes(30));
                            return null;
                        }

                        // A success status with no body is treated as a failure too, which keeps
                        // empty files out of the cache.
                        if (data == null || data.Length == 0)
                        {
                            SentryTelemetry.CaptureDownloadFailure(
                                "asset.image",
                                url,
                                "empty_body",
                                (int)response.StatusCode,
                                "empty image response",
                                null,
                                new Dictionary<string, string>
                                {
                                    ["extension"] = extension,
                                    ["cache_file"] = named_
                                },
                                TimeSpan.FromMinutes(30));
                            return null;
                        }

                        // From here the freshly written file is decoded exactly like a cached one,
                        // with from_cache left false.
                        await File.WriteAllBytesAsync(file_name_full, data);
                        imagesource_ = file_name_full;
                    }
                    catch (Exception ex)
                    {
                        SentryTelemetry.CaptureDownloadFailure(
                            "asset.image",
                            url,
                            "download_or_write_exception",
                            null,
                            ex.Message,
                            ex,
                            new Dictionary<string, string>
                            {
                                ["extension"] = extension,
                                ["cache_file"] = named_
                            },
                            TimeSpan.FromMinutes(30));
                        // Besides telemetry, the exception is saved to the local log with its
                        // type, class name and stack trace.
                        CKeyValueBox box_error = new();
                        box_error.Add("type", $"{Cls.Enums.ERequestErrors.Exception}");
                        box_error.Add("function", MethodBase.GetCurrentMethod()?.DeclaringType?.Name);
                        box_error.Add("exception", ex.Message ?? "");
                        box_error.Add("stack_trace", ex.StackTrace ?? "");
                        box_error.SaveToLog();
                        return null;
                    }
                }

                ImageSource decoded;
                // The comparison is case-sensitive, so "WEBP" or "Webp" goes to the BitmapFrame
                // branch instead.
                if (extension == "webp")
                {
                    try
                    {
                        using var stream = new FileStream(file_name_full, FileMode.Open, FileAccess.Read);
                        using var codec = SKCodec.Create(stream);
                        // Decoding into Bgra8888 matches PixelFormats.Bgra32 below, so the pixel
                        // bytes can be copied without conversion.
                        var targetInfo = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888);
                        using var bitmap = SKBitmap.Decode(codec, targetInfo);
                        // A failed decode here returns null but keeps the file, unlike the
                        // exception path below.
                        if (bitmap == null) return null;

                        var info = bitmap.Info;
                        // The pixels are copied into a managed array before the bitmap is disposed
                        // at the end of this block.
                        byte[] pixels = bitmap.GetPixelSpan().ToArray();
                        // At 96 DPI the image's device-independent size equals its pixel size;
                        // RowBytes gives the stride of each row.
                        decoded = BitmapSource.Create(info.Width, info.Height, 96, 96, PixelFormats.Bgra32, null, pixels, info.RowBytes);
                    }
                    catch (Exception ex)
                    {
                        SentryTelemetry.CaptureDownloadFailure(
                            "asset.image",
                            url,
                            "webp_decode_failed",
                            null,
                            ex.Message,
                            ex,
                            new Dictionary<string, string>
                            {
                                ["extension"] = extension,
                                ["cache_file"] = named_,
                                ["from_cache"] = from_cache.ToString()
                            },
                            TimeSpan.FromMinutes(30));
                        // The file that failed to decode is deleted so the next call downloads it
                        // again instead of reusing it.
                        if (File.Exists(file_name_full))
                        {
                            try { File.Delete(file_name_full); } catch { }
                        }
                        return null;
                    }
                }
                else
                {
                    try
                    {
                        Uri oUri = new Uri(imagesource_);
                        // OnLoad reads the whole file now, so the file is not held open and may
                        // later be deleted or overwritten; freezing makes the frame usable across
                        // threads.
                        var frame = BitmapFrame.Create(oUri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                        frame.Freeze();
                        decoded = frame;
                    }
                    catch (Exception ex)
                    {
                        SentryTelemetry.CaptureDownloadFailure(
                            "asset.image",
                            url,
                            "bitmap_decode_failed",
                            null,
                            ex.Message,
                            ex,
                            new Dictionary<string, string>
                            {
                                ["extension"] = extension,
                                ["cache_file"] = named_,
                                ["from_cache"] = from_cache.ToString()
                            },
                            TimeSpan.FromMinutes(30));
                        CKeyValueBox box_error = new();
                        box_error.Add("type", $"{Cls.Enums.ERequestErrors.Exception}");
                        box_error.Add("function", MethodBase.GetCurrentMethod()?.DeclaringType?.Name);
                        box_error.Add("exception", ex.Message ?? "");
                        box_error.Add("stack_trace", ex.StackTrace ?? "");

                        // The log records whether the bad file was present to delete.
                        if (File.Exists(file_name_full))
                        {
                            try { File.Delete(file_name_full); } catch { }
                            box_error.Add("file_delete", "true");
                        }
                        else
                        {
                            box_error.Add("file_delete", "false");
                        }
                        box_error.SaveToLog();
                        return null;
                    }
                }

                // The webp BitmapSource has not been frozen yet; freezing it lets the result cross
                // from the worker thread to the caller.
                if (decoded != null && decoded.CanFreeze && !decoded.IsFrozen)
                    decoded.Freeze();

                return decoded;

            });

            if (result != null)
            {
                lock (_imageCacheLock)
                {
                    // Only successful results are cached, so a null result is retried on the next
                    // call.
                    _imageCache[url] = new WeakReference<ImageSource>(result);
                    // Pruning only removes entries whose image was collected: with 201 entries of
                    // which 30 are dead, 171 remain, and live entries are never evicted, so the
                    // count can stay above 200.
                    if (_imageCache.Count > 200)
                    {
                        var stale = _imageCache
                            .Where(kv => !kv.Value.TryGetTarget(out _))
                            .Select(kv => kv.Key)
                            .ToList();
                        foreach (var key in stale) _imageCache.Remove(key);
                    }
                }
            }

            return result;

        }

        /// <summary>
        /// The name is appended to the pack path of the img folder, and the frame is created on the
        /// calling thread and returned as an already completed task.
        /// </summary>
        public static Task<ImageSource> GetImageSourceFromResourceAsync(string resourceName = "noimageicon_.png")
        {
            var oUri = new Uri("pack://application:,,,/Launcher;component/img/" + resourceName, UriKind.RelativeOrAbsolute);
            return Task.FromResult<ImageSource>(BitmapFrame.Create(oUri));
        }
        /// <summary>
        /// Same lookup as the async helper without the task wrapper; the frame is not frozen.
        /// </summary>
        public static ImageSource GetImageSourceFromResource(string resourceName = "noimageicon_.png")
        {
            var oUri = new Uri("pack://application:,,,/Launcher;component/img/" + resourceName, UriKind.RelativeOrAbsolute);
            return BitmapFrame.Create(oUri);
        }
    }
}
