using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using IxdeLor.Services;

namespace IxdeLor.Models
{
    /// <summary>The connector's decoded-image members, which need WPF imaging.</summary>
    public partial class Connector
    {
        // Decoded images are memoised because renders are frequent. The cache is identity-checked against
        // the current bytes of the slot, so image updates invalidate it.
        private readonly Dictionary<ConnectorViewType, (object identity, BitmapImage image)> _decodedImageCache = new();

        /// <summary>Writes every inline image to the store and drops the byte copies, keeping only the path references.
        /// An image the store refuses stays inline (logged), so a save never loses one.</summary>
        public void MoveImagesToStore()
        {
            foreach (var view in ImageViews)
            {
                var slot = Slot(view);
                byte[] data;
                // Snapshot the bytes under the lock, then call the store without holding it, so
                // slow store I/O never blocks a reader or writer of this slot.
                lock (slot) data = slot.Data;
                // Parked slots (null data) and empty arrays are both skipped; an empty array is
                // never sent to the store.
                if (data == null || data.Length == 0) continue;
                string reference;
                try { reference = ConnectorImageStore.Default.Put(data); }
                catch (Exception ex)
                {
                    LogService.Error("ConnectorLibrary", $"Image for {PartNumber} could not be stored; kept in the library file", ex);
                    continue;
                }

                lock (slot)
                {
                    // The store write ran outside the slot lock, so this compares against the
                    // array captured before it. If a setter swapped the bytes in between, the slot
                    // is left alone and the stored copy is simply not referenced.
                    if (!ReferenceEquals(slot.Data, data)) continue;     // replaced meanwhile — the new bytes get their own path later
                    slot.Data = null;
                    slot.Ref = reference;
                }
                // The cache lock is taken only after the slot lock is released, so the two locks
                // are never held together.
                lock (_decodedImageCache)
                {
                    // Rekey any decoded image for these bytes to their new identity instead of purging it: the slot holds the
                    // very same pixels, so the cache can keep presenting them without a decode.
                    foreach (var key in new List<ConnectorViewType>(_decodedImageCache.Keys))
                        if (_decodedImageCache[key].identity == (object)data)
                            _decodedImageCache[key] = (reference, _decodedImageCache[key].image);
                }
            }
        }

        /// <summary>Decoded images shared across Connector instances, keyed by the identity of the inline byte
        /// array, so copies holding the same array decode it only once. Weak: the table never keeps an image
        /// alive, and entries die with their byte arrays.</summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<byte[], BitmapImage>
            SharedDecodedBytes = new();

        /// <summary>Decoded images shared across Connector instances for STORED images, keyed by the store
        /// reference, held weakly.</summary>
        private static readonly Dictionary<string, WeakReference<BitmapImage>> SharedDecodedStored = new(StringComparer.Ordinal);

        private static BitmapImage SharedDecoded(object identity)
        {
            // The weak table is keyed by array reference. An entry disappears once nothing else
            // holds that byte array.
            if (identity is byte[] inline) return SharedDecodedBytes.TryGetValue(inline, out var hit) ? hit : null;
            lock (SharedDecodedStored)
                return SharedDecodedStored.TryGetValue((string)identity, out var wr) && wr.TryGetTarget(out var image) ? image : null;
        }

        private static void ShareDecoded(object identity, BitmapImage image)
        {
            if (identity is byte[] inline) { SharedDecodedBytes.AddOrUpdate(inline, image); return; }
            lock (SharedDecodedStored)
            {
                // Only dead entries are pruned here, so live ones can keep the count above 2000.
                // In that case every add scans the whole table again.
                if (SharedDecodedStored.Count > 2000)
                    foreach (var dead in System.Linq.Enumerable.Where(SharedDecodedStored, e => !e.Value.TryGetTarget(out _)).Select(e => e.Key).ToList())
                        SharedDecodedStored.Remove(dead);                // the image is gone — pure bookkeeping
                SharedDecodedStored[(string)identity] = new WeakReference<BitmapImage>(image);
            }
        }

        /// <summary>Decodes and memoises a view's image, so a connector's images decode once instead of on
        /// every render.</summary>
        public BitmapImage GetImage(ConnectorViewType viewType)
        {
            // The Equals call below uses string equality for store paths and reference equality
            // for inline arrays, so replacing the bytes always misses the cache.
            var identity = ImageIdentity(viewType);
            if (identity == null) return null;
            lock (_decodedImageCache)
                if (_decodedImageCache.TryGetValue(viewType, out var cached)
                    && Equals(cached.identity, identity)) return cached.image;
            // The per-instance lookup above is per COPY of the part; this one is shared across copies.
            var shared = SharedDecoded(identity);
            if (shared != null)
            {
                lock (_decodedImageCache) _decodedImageCache[viewType] = (identity, shared);
                return shared;
            }
            // A store path whose bytes cannot be read (null or empty) yields no image, and nothing
            // is cached for it.
            var data = identity as byte[] ?? ConnectorImageStore.Default.Get((string)identity);
            if (data is not { Length: > 0 }) return null;

            // Decode-time downscale: images wider than 1600px are decoded at 1600px.
            int decodeWidth = 0;
            // This probe only chooses the decode width. If the probe fails, the width stays full
            // and the full decode below still runs.
            try
            {
                using var src = new MemoryStream(data);
                var chk = System.Windows.Media.Imaging.BitmapDecoder.Create(src, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
                // Only the width is set, so WPF keeps the aspect ratio: a 3200×2400 image decodes
                // to 1600×1200.
                if (chk.PixelWidth > 1600) decodeWidth = 1600;
            }
            catch { }

            var image = new BitmapImage();
            using (var ms = new MemoryStream(data))
            {
                image.BeginInit();
                // OnLoad reads every pixel during EndInit, which lets the stream be disposed as
                // soon as the using block ends.
                image.CacheOption = BitmapCacheOption.OnLoad;
                if (decodeWidth > 0) image.DecodePixelWidth = decodeWidth;
                image.StreamSource = ms;
                image.EndInit();
            }
            // The image is frozen before it is cached or shared, because a single BitmapImage is
            // handed to other Connector instances and possibly to other threads.
            image.Freeze();
            lock (_decodedImageCache) _decodedImageCache[viewType] = (identity, image);
            ShareDecoded(identity, image);
            return image;
        }
    }
}
