// Stand-in for the AsyncImageLoader.Avalonia package, which the package source here does not serve.
// It holds only what the launcher uses: the attached property ImageLoader.Source on Image, which loads
// the image from http(s), avares:// or a file path and shows it when it arrives.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Logging;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace AsyncImageLoader;

public static class ImageLoader
{
    // The default handler honours the proxy set for the process.
    private static readonly HttpClient HttpClient = new();

    public static readonly AttachedProperty<string?> SourceProperty =
        AvaloniaProperty.RegisterAttached<Image, string?>("Source", typeof(ImageLoader));

    static ImageLoader()
    {
        SourceProperty.Changed.AddClassHandler<Image>((image, e) => _ = LoadAsync(image, e.NewValue as string));
    }

    public static string? GetSource(Image element) => element.GetValue(SourceProperty);

    public static void SetSource(Image element, string? value) => element.SetValue(SourceProperty, value);

    private static async Task LoadAsync(Image image, string? source)
    {
        image.Source = null;
        if (string.IsNullOrWhiteSpace(source))
            return;

        Bitmap? bitmap = null;
        try
        {
            bitmap = await Task.Run(() => OpenAsync(source));
        }
        catch (Exception ex)
        {
            Logger.TryGet(LogEventLevel.Warning, nameof(ImageLoader))?.Log(image, "Image {Source} failed to load: {Error}", source, ex.Message);
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // A load that finishes after the source moved on is dropped.
            if (GetSource(image) == source)
                image.Source = bitmap;
            else
                bitmap?.Dispose();
        });
    }

    private static async Task<Bitmap> OpenAsync(string source)
    {
        var uri = new Uri(source, UriKind.RelativeOrAbsolute);
        if (uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            var bytes = await HttpClient.GetByteArrayAsync(uri);
            return new Bitmap(new MemoryStream(bytes));
        }

        if (uri.IsAbsoluteUri && uri.Scheme == "avares")
        {
            using var asset = AssetLoader.Open(uri);
            return new Bitmap(asset);
        }

        return new Bitmap(source);
    }
}
