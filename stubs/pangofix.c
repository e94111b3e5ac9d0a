/* Preloaded (LD_PRELOAD) under Mono so that libgdiplus can measure fonts of a
   PrivateFontCollection. libgdiplus hands a collection's fontconfig configuration to its pango
   font map before the font is added to that configuration, and pango does not see fonts added
   later. This remembers which font map took which configuration, and tells that map the
   configuration changed after each file added to it. */
#define _GNU_SOURCE
#include <dlfcn.h>

static struct { void *config, *map; } maps[32];

void pango_fc_font_map_set_config(void *map, void *config) {
    static void (*real)(void *, void *);
    if (!real) real = (void (*)(void *, void *))dlsym(RTLD_NEXT, "pango_fc_font_map_set_config");
    real(map, config);
    int slot = -1;
    for (int i = 0; i < 32; i++) { if (maps[i].map == map) { slot = i; break; } if (slot < 0 && !maps[i].map) slot = i; }
    if (slot >= 0) { maps[slot].map = map; maps[slot].config = config; }
}

int FcConfigAppFontAddFile(void *config, const unsigned char *file) {
    static int (*real)(void *, const unsigned char *);
    if (!real) real = (int (*)(void *, const unsigned char *))dlsym(RTLD_NEXT, "FcConfigAppFontAddFile");
    int added = real(config, file);
    void (*changed)(void *) = (void (*)(void *))dlsym(RTLD_DEFAULT, "pango_fc_font_map_config_changed");
    for (int i = 0; i < 32 && added && changed; i++) if (maps[i].map && maps[i].config == config) changed(maps[i].map);
    return added;
}
