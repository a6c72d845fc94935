namespace IxdeLor.Services
{
    using System;
    using System.Collections.Generic;
    using IxdeLor.Models;

    /// <summary>One place that maps a named image slot to the model's four views.</summary>
    public static class ConnectorImageSlots
    {
        public static readonly string[] Keys = { "Front", "Main", "Side", "Isometric" };

        /// <summary>
        /// Any key that does not parse as a view name, including a wrong-case one, lands on Main.
        /// Set, read and delete with such a key therefore act on the Main slot.
        /// </summary>
        public static ConnectorViewType View(string key) => Enum.TryParse<ConnectorViewType>(key, out var v) ? v : ConnectorViewType.Main;

        public static byte[]? Image(Connector c, string key) => c.GetViewImageData(View(key));

        public static void SetImage(Connector c, string key, byte[]? data)
        {
            switch(View(key))
            {
                case ConnectorViewType.Front: c.FrontImageData = data; break;
                case ConnectorViewType.Side: c.SideImageData = data; break;
                case ConnectorViewType.Isometric: c.IsometricImageData = data; break;
                default: c.ImageData = data; break;
            }
        }

        public static Point2D? Origin(Connector c, string key) => View(key) switch
        {
            ConnectorViewType.Front => c.OriginFront,
            ConnectorViewType.Side => c.OriginSide,
            ConnectorViewType.Isometric => c.OriginIsometric,
            _ => c.OriginDefault
        };

        public static void SetOrigin(Connector c, string key, Point2D? origin)
        {
            switch(View(key))
            {
                case ConnectorViewType.Front: c.OriginFront = origin; break;
                case ConnectorViewType.Side: c.OriginSide = origin; break;
                case ConnectorViewType.Isometric: c.OriginIsometric = origin; break;
                default: c.OriginDefault = origin; break;
            }
        }

        /// <summary>Swaps a slot's image, origin and any per-pin placements on it with another slot's, and returns the key the main view ends up on. Nothing happens when the source slot has no image.</summary>
        public static string Move(Connector c, IEnumerable<IDictionary<string, Point2D>> pinPlacements, string from, string to, string mainView)
        {
            if(from == to)
            {
                return mainView;
            }

            byte[]? fromImage = Image(c, from);
            // An empty source image counts as none: nothing moves, and the main view is returned
            // unchanged.
            if(fromImage == null || fromImage.Length == 0)
            {
                return mainView;
            }

            // The target image is read before it is overwritten, so the two can be swapped. An
            // empty target image becomes null on the source slot.
            byte[]? toImage = Image(c, to);
            SetImage(c, to, fromImage);
            SetImage(c, from, toImage is { Length: > 0 } ? toImage : null);
            Point2D? fromOrigin = Origin(c, from);
            Point2D? toOrigin = Origin(c, to);
            SetOrigin(c, to, fromOrigin);
            SetOrigin(c, from, toOrigin);
            foreach(var placements in pinPlacements)
            {
                bool hasFrom = placements.TryGetValue(from, out Point2D fp);
                bool hasTo = placements.TryGetValue(to, out Point2D tp);
                // A placement missing on one side is removed on the other, so neither slot keeps a
                // stale pin position after the swap.
                if(hasFrom)
                    placements[to] = fp;
                else
                    placements.Remove(to);
                if(hasTo)
                    placements[from] = tp;
                else
                    placements.Remove(from);
            }

            // The main view follows its image. Example: main "Front", moving Front to Side returns
            // "Side".
            return mainView == from ? to : (mainView == to ? from : mainView);
        }

        /// <summary>Non-destructive duplicate: the source slot's image and origin land on the target too, along with the source's per-pin placements, while the source stays as it is. Nothing happens when the source slot has no image.</summary>
        public static void Copy(Connector c, IEnumerable<IDictionary<string, Point2D>> pinPlacements, string from, string to)
        {
            if(from == to)
            {
                return;
            }

            byte[]? image = Image(c, from);
            if(image == null || image.Length == 0)
            {
                return;
            }

            // The bytes are cloned so the two slots never share one array.
            SetImage(c, to, (byte[])image.Clone());
            SetOrigin(c, to, Origin(c, from));
            foreach(var placements in pinPlacements)
            {
                // A target placement with no source counterpart is removed, leaving the target's
                // pin placements equal to the source's.
                if(placements.TryGetValue(from, out Point2D pin))
                    placements[to] = pin;
                else
                    placements.Remove(to);
            }
        }

        /// <summary>Erases a slot outright — image, origin and every per-pin placement on it — and leaves the others untouched.</summary>
        public static void Delete(Connector c, IEnumerable<IDictionary<string, Point2D>> pinPlacements, string key)
        {
            SetImage(c, key, null);
            SetOrigin(c, key, null);
            foreach(var placements in pinPlacements)
            {
                placements.Remove(key);
            }
        }
    }
}
