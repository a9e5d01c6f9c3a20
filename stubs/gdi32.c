/* Stand-in for Windows' gdi32.dll on Mono (built as libgdi32.so and preloaded by run.sh).
 * AddFontMemResourceEx and RemoveFontMemResourceEx register a font from memory for the process through
 * fontconfig. It also works around libgdiplus hiding private fonts from pango: libgdiplus hands pango a
 * fontconfig config before any font is added, and pango keeps that config's empty font list until told
 * that the config changed. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int (*AddFile)(void *config, const unsigned char *file);
static struct { void *map, *config; } maps[64];
static int mapCount;

void pango_fc_font_map_set_config(void *map, void *config) {
	void (*real)(void *, void *) = (void (*)(void *, void *))dlsym(RTLD_NEXT, "pango_fc_font_map_set_config");
	real(map, config);
	/* Each map is kept once, with the config it uses now. */
	int i = 0;
	while (i < mapCount && maps[i].map != map) i++;
	if (i == mapCount && mapCount < 64) mapCount++;
	if (i < mapCount) { maps[i].map = map; maps[i].config = config; }
}

int FcConfigAppFontAddFile(void *config, const unsigned char *file) {
	int added = ((AddFile)dlsym(RTLD_NEXT, "FcConfigAppFontAddFile"))(config, file);
	void (*changed)(void *) = (void (*)(void *))dlsym(RTLD_DEFAULT, "pango_fc_font_map_config_changed");
	if (config != NULL && changed != NULL)
		for (int i = 0; i < mapCount; i++) if (maps[i].config == config) changed(maps[i].map);
	return added;
}

/* The handle is the path of the temporary font file, which RemoveFontMemResourceEx deletes. */
void *AddFontMemResourceEx(const void *data, unsigned int length, void *reserved, unsigned int *count) {
	char *path = strdup("/tmp/gdi32-font-XXXXXX");
	int file = mkstemp(path);
	int written = file >= 0 && write(file, data, length) == (ssize_t)length;
	if (file >= 0 && close(file) != 0) written = 0;
	if (!written || !FcConfigAppFontAddFile(NULL, (const unsigned char *)path)) {
		if (file >= 0) unlink(path);
		free(path);
		return NULL;
	}
	*count = 1;
	return path;
}

int RemoveFontMemResourceEx(void *handle) {
	int removed = unlink((char *)handle) == 0;
	free(handle);
	return removed;
}
