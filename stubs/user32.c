/*
 * Stand-in for user32's DestroyIcon, for Mono off Windows (found as libuser32.so beside the
 * program). Under Mono an icon handle from Bitmap.GetHicon is a libgdiplus image, so releasing
 * the handle disposes that image.
 */
extern int GdipDisposeImage(void *image);

int DestroyIcon(void *icon)
{
    return icon != 0 && GdipDisposeImage(icon) == 0;
}
