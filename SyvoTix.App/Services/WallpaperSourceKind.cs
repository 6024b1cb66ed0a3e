/*
 * Names the media kinds a wallpaper source can be, or None.
 */
namespace SyvoTix.App.Services;

public enum WallpaperSourceKind
{
    None,
    Video,
    AnimatedGif,
    StaticImage
}
