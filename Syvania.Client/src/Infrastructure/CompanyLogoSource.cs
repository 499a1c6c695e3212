/*
 * Loads a company's logo as a frozen WPF bitmap, cropped to the profile's viewport when one is
 * set.
 */
using Syvania.Core.Appearance;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Syvania.Client.Infrastructure;

internal static class CompanyLogoSource
{
    public static BitmapSource Load(CompanyDesignProfile profile)
    {
        using var stream = CompanyDesignCatalog.OpenLogo(profile);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the stream can be disposed when the
        // method returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // A frozen bitmap is immutable and can be used from other threads.
        image.Freeze();
        var viewport = profile.LogoViewport;
        if (viewport is null) return image;
        // The viewport is given in pixels of the original asset, so a size mismatch would crop the
        // wrong region.
        if (image.PixelWidth != viewport.SourceWidth || image.PixelHeight != viewport.SourceHeight)
            throw new InvalidOperationException("Company logo viewport does not match the original asset.");
        var crop = new CroppedBitmap(image, new Int32Rect(viewport.X, viewport.Y, viewport.Width, viewport.Height));
        crop.Freeze();
        return crop;
    }
}
