/*
 * Stand-in for the two Windows API functions the EG programs call that Linux lacks; a Mono dllmap
 * in the manager's and the GUI's config sends kernel32.dll and gdi32.dll here.
 */
#include <stdint.h>

/* kernel32: the manager's -console mode asks for a console; under Mono the process already has
 * its terminal, so there is nothing to allocate. */
int AllocConsole(void)
{
    return 1;
}

/* gdi32: registers a font from memory for GDI text. Under Mono, libgdiplus already holds the font
 * (PrivateFontCollection.AddMemoryFont), so this reports the one font and a non-zero handle. */
void *AddFontMemResourceEx(void *font, uint32_t size, void *reserved, uint32_t *count)
{
    (void)reserved;
    if (font == 0 || size == 0 || count == 0)
        return 0;
    *count = 1;
    return font;
}
