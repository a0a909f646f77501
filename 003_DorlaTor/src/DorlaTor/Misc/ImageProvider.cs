/*
 * Loads images as frozen BitmapImage objects and passes them to a callback.
 * DownloadImageInBackground runs on the BackgroundStaThread dispatcher: a null uri yields a
 * transparent pixel, otherwise the app's ImagesCache is tried unless noCache is set, and only on a
 * miss is the image fetched with HttpClient, written to the cache and decoded. A failed download
 * is queued again on the same dispatcher until maxRetries is reached, and after that the callback
 * gets the transparent default image. BackgroundStaThread.Init must already have run, because its
 * Dispatcher is used directly.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media.Imaging;
using NLog;
using DorlaTor.Converters;

namespace DorlaTor.Misc
{
    public static class ImageProvider
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void DownloadImageInBackground(Uri uri, Action<BitmapImage> onComplete,
            int maxRetries = 2, bool noCache = false)
        {
            Action<Delegate, int> dlAction = null;
            // The lambda gets itself as a Delegate so that a retry can dispatch the same work
            // again; retryNumber starts at 0, so with maxRetries 2 there are up to three download
            // attempts.
            dlAction = (self, retryNumber) =>
            {
                Stream imgStream = null;

                if (uri == null)
                {
                    imgStream = GetTransparentPixelStream();
                }

                var ic = WpfApplication.Current.Context.ImagesCache;
                // For a null uri the pixel stream is already set here, so the cache read and the
                // download are both skipped.
                if ((imgStream == null) && (!noCache))
                {
                    try
                    {
                        // A failed cache read is only logged; imgStream stays null and the image
                        // is downloaded instead.
                        imgStream = ic.Get(uri);
                    }
                    catch (Exception)
                    {
                        Logger.Warn($"Failed to get image from the cache: {uri?.ToString()}");
                    }
                }

                if (imgStream == null)
                {
                    // Couldn't get the data from the cache, need to download it.
                    var httpClient = new HttpClient();
                    try
                    {
                        // Because of this continuation, onComplete may run on a thread-pool thread
                        // after a download, while the cache path calls it on the STA thread.
                        httpClient.GetStreamAsync(uri).ContinueWith(t =>
                        {
                            // NOTE! This block executes on a background thread (due to nature of ContinueWith)

                            if ((t.Exception != null) || t.IsCanceled)
                            {
                                httpClient.Dispose();

                                // With maxRetries 2, failures at retryNumber 0 and 1 queue the
                                // work again with 1 and 2; a failure at 2 ends with the default
                                // image, and a cancellation at that point is not logged.
                                if (retryNumber < maxRetries)
                                {
                                    BackgroundStaThread.Dispatcher.BeginInvoke(
                                        self, self, retryNumber + 1);
                                    return;
                                }

                                if (t.Exception != null)
                                {
                                    Logger.Error(
                                        t.Exception, $"Failed to download image from: {uri?.ToString()}");
                                }
                                onComplete(CreateDefaultImage());
                                return;
                            }

                            // The response is copied into a MemoryStream so that it can be rewound
                            // twice, once for caching and once for decoding.
                            imgStream = new MemoryStream();
                            try
                            {
                                t.Result.CopyTo(imgStream);
                            }
                            catch (Exception e)
                            {
                                Logger.Error(e, $"Failed to download image from: {uri?.ToString()}");
                                onComplete(CreateDefaultImage());
                                return;
                            }
                            finally
                            {
                                // This runs whether or not the copy succeeded, so the response
                                // stream and the client are released before caching.
                                t.Result.Dispose();
                                httpClient.Dispose();
                            }

                            // Cache the image
                            if (!noCache)
                            {
                                // The rewind is needed because the copy starts at the current
                                // position; caching leaves the position at the end, which is why
                                // there is a second Seek before decoding.
                                imgStream.Seek(0, SeekOrigin.Begin);
                                ic.Cache(uri, imgStream);
                            }
                            imgStream.Seek(0, SeekOrigin.Begin);

                            var bi = CreateAndInitBitmapImageSafe(imgStream,
                                $"Failed to create the bitmap for {uri?.ToString()}");
                            onComplete(bi);
                        });
                    }
                    catch (Exception e)
                    {
                        // Only exceptions thrown while starting the request land here, and this
                        // path does not call onComplete.
                        Logger.Error(e, $"Failed to download image from: {uri?.ToString()}");
                    }
                }
                else
                {
                    BitmapImage bi = null;
                    try
                    {
                        bi = CreateAndInitBitmapImageSafe(
                            imgStream, $"Failed to create the bitmap from cache for {uri?.ToString()}");
                    }
                    catch
                    {
                    }

                    // The Safe helper already falls back to the default image, so bi is null only
                    // if that fallback throws and the empty catch swallows it.
                    if (bi == null)
                    {
                        onComplete(CreateDefaultImage());
                        return;
                    }

                    onComplete(bi);
                }
            };

            // Dispatch the background thread to do the job
            BackgroundStaThread.Dispatcher.BeginInvoke(dlAction, dlAction, 0);
        }

        /// <summary>
        /// Resource path e.g. /Images/DorlaTor/cross.png
        /// </summary>
        public static BitmapImage LoadImageFromResources(string relativeResourcePath)
        {
            var uri = ImagePathToImageSourceConverter.GetImageUri(relativeResourcePath);
            var si = Application.GetResourceStream(uri);
            // Returns null when no resource stream info comes back; a decode failure returns the
            // default image instead.
            if (si != null)
            {
                return CreateAndInitBitmapImageSafe(si.Stream, $"Failed to create bitmap for {uri?.ToString()}");
            }
            return null;
        }

        /// <summary>
        /// Wraps decoding so that a corrupt or unsupported stream is logged with errMsg and
        /// replaced by the transparent default image.
        /// </summary>
        private static BitmapImage CreateAndInitBitmapImageSafe(Stream streamSource, string errMsg)
        {
            try
            {
                return CreateAndInitBitmapImage(streamSource);
            }
            catch (Exception e)
            {
                Logger.Error(e, errMsg);
                return CreateDefaultImage();
            }
        }

        private static BitmapImage CreateAndInitBitmapImage(Stream streamSource)
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the stream is not needed
            // afterwards; Freeze then lets threads other than the building one use the bitmap.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
            bi.StreamSource = streamSource;

            bi.EndInit();

            bi.Freeze();

            return bi;
        }

        private static BitmapImage CreateDefaultImage()
        {
            // Decoded without the Safe wrapper, so a failure here propagates to the caller.
            return CreateAndInitBitmapImage(GetTransparentPixelStream());
        }

        private static Stream GetTransparentPixelStream()
        {
            // Fetched again on every call, so each default image gets its own stream.
            return Application
                .GetResourceStream(ImagePathToImageSourceConverter.GetImageUri(
                    "/Images/transparent-pixel.png"))
                .Stream;
        }
    }
}
