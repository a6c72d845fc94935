using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// JSON settings for the library file. A connector image parked in the image store is written as
/// its store reference ("ImageDataRef", ...) instead of its bytes, so the file stays small; an
/// image still inline is written as bytes, as before.
/// </summary>
public static class LibraryJsonContract
{
    public static JsonSerializerSettings Settings { get; } = new()
    {
        ContractResolver = new Resolver()
    };

    private static readonly (string Name, ConnectorViewType View)[] ImageProperties =
    {
        (nameof(Connector.ImageData), ConnectorViewType.Main),
        (nameof(Connector.FrontImageData), ConnectorViewType.Front),
        (nameof(Connector.SideImageData), ConnectorViewType.Side),
        (nameof(Connector.IsometricImageData), ConnectorViewType.Isometric),
    };

    private sealed class Resolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var properties = base.CreateProperties(type, memberSerialization);
            if (!typeof(Connector).IsAssignableFrom(type)) return properties;

            foreach (var (name, view) in ImageProperties)
            {
                var bytes = properties.FirstOrDefault(p => p.PropertyName == name);
                if (bytes == null) continue;
                // The bytes are written only while they are inline; reading a parked image here
                // would pull it back out of the store into the file.
                bytes.ValueProvider = new InlineImageProvider(view, bytes.ValueProvider!);
                bytes.ShouldSerialize = o => ((Connector)o).HasInlineImage(view);
                properties.Add(new JsonProperty
                {
                    PropertyName = name + "Ref",
                    PropertyType = typeof(string),
                    DeclaringType = type,
                    ValueProvider = new ImageRefProvider(view),
                    Readable = true,
                    Writable = true,
                    NullValueHandling = NullValueHandling.Ignore,
                });
            }
            return properties;
        }
    }

    private sealed class InlineImageProvider : IValueProvider
    {
        private readonly ConnectorViewType _view;
        private readonly IValueProvider _inner;
        public InlineImageProvider(ConnectorViewType view, IValueProvider inner) { _view = view; _inner = inner; }
        public object? GetValue(object target) =>
            ((Connector)target).HasInlineImage(_view) ? _inner.GetValue(target) : null;
        public void SetValue(object target, object? value) => _inner.SetValue(target, value);
    }

    private sealed class ImageRefProvider : IValueProvider
    {
        private readonly ConnectorViewType _view;
        public ImageRefProvider(ConnectorViewType view) => _view = view;
        public object? GetValue(object target) => ((Connector)target).GetImageRef(_view);
        public void SetValue(object target, object? value) => ((Connector)target).SetImageRef(_view, value as string);
    }
}
