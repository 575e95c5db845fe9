/* Stand-in for the two Windows cursor calls of user32.dll that the mod makes (GetCursorInfo, ShowCursor), for the
   host example on a machine without Windows: it keeps Win32's display counter; the cursor shows while it is >= 0. */
typedef struct { int size; int flags; void *cursor; int x; int y; } CursorInfo;

static int counter = 0;

int GetCursorInfo(CursorInfo *info)
{
    if (!info) return 0;
    info->flags = counter >= 0 ? 1 : 0;
    return 1;
}

int ShowCursor(int show)
{
    counter += show ? 1 : -1;
    return counter;
}
