/* Stand-in for the native clipboard engine (Clipboarder.64.200.dll), a Windows DLL that can't be
 * had here. It exports only the four 64-bit entry points that ClipboarderNet200 imports, keeps what
 * it is given and hands back through the bridge's callbacks what it computes from that; it watches
 * no clipboard. Built by NativeEngine.targets into libClipboarder.64.200.so. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

#define VERSION 200
#define LOCALIZED_CHARS 3072
#define ROW_HEIGHT 24

typedef void (*NewSizeProc)(int size);
typedef void (*LocalizedProc)(const char *name, char16_t *local);
typedef void (*WriteSettingProc)(const char16_t *var, const char16_t *val);

enum { NUMBERS = 14, STRINGS = 3 };
static const char *numberNames[NUMBERS] = { "PrevVersion", "UseHotkeys", "HotKeyModifer1", "HotKey1",
  "HotKeyModifer2", "HotKey2", "MaxContents", "FixedVisibleContents", "UseGlass", "UseAnimation",
  "UseNumpadHotkey", "UseForeground", "UseSound", "MonitoringClipboard" };
static const char *stringNames[STRINGS] = { "UseSave", "SoundFile", "Browser" };

typedef struct {
  NewSizeProc newSize;
  LocalizedProc localized;
  WriteSettingProc writeSetting;
  char16_t *gadgetPath;
  int numbers[NUMBERS];
  char16_t *strings[STRINGS];
} Engine;

static size_t length16(const char16_t *s)
{
  size_t n = 0;
  while (s[n]) n++;
  return n;
}

static char16_t *copy16(const char16_t *s)
{
  if (!s) return NULL;
  size_t size = (length16(s) + 1) * sizeof(char16_t);
  return memcpy(malloc(size), s, size);
}

static const char16_t *widen(const char *s, char16_t *out)
{
  size_t i = 0;
  for (; s[i]; i++) out[i] = (unsigned char)s[i];
  out[i] = 0;
  return out;
}

void CheckVersionNative64(int version)
{
  if (version != VERSION) fprintf(stderr, "engine: version %d ungleich %d\n", version, VERSION);
}

int64_t CreateNative64(NewSizeProc newSize, LocalizedProc localized, WriteSettingProc writeSetting, const char16_t *gadgetPath)
{
  Engine *e = calloc(1, sizeof(Engine));
  e->newSize = newSize;
  e->localized = localized;
  e->writeSetting = writeSetting;
  e->gadgetPath = copy16(gadgetPath);

  char16_t title[LOCALIZED_CHARS] = { 0 };
  e->localized("Title", title);
  char text[3 * LOCALIZED_CHARS + 1] = { 0 }, *in = (char *)title, *out = text;
  size_t inLeft = length16(title) * sizeof(char16_t), outLeft = sizeof text - 1;
  iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
  iconv(utf8, &in, &inLeft, &out, &outLeft);
  iconv_close(utf8);
  printf("engine: Title = %s\n", text);
  fflush(stdout);
  return (int64_t)(intptr_t)e;
}

void SetSettingsNative64(int64_t pointer, int PrevVersion, int UseHotkeys, int HotKeyModifer1, int HotKey1,
  int HotKeyModifer2, int HotKey2, int MaxContents, int FixedVisibleContents, int UseGlass, int UseAnimation,
  int UseNumpadHotkey, int UseForeground, const char16_t *UseSave, int UseSound, const char16_t *SoundFile,
  const char16_t *Browser, int MonitoringClipboard)
{
  Engine *e = (Engine *)(intptr_t)pointer;
  int numbers[NUMBERS] = { PrevVersion, UseHotkeys, HotKeyModifer1, HotKey1, HotKeyModifer2, HotKey2, MaxContents,
    FixedVisibleContents, UseGlass, UseAnimation, UseNumpadHotkey, UseForeground, UseSound, MonitoringClipboard };
  const char16_t *strings[STRINGS] = { UseSave, SoundFile, Browser };
  memcpy(e->numbers, numbers, sizeof numbers);
  for (int i = 0; i < STRINGS; i++) {
    free(e->strings[i]);
    e->strings[i] = copy16(strings[i]);
  }

  e->newSize(FixedVisibleContents * ROW_HEIGHT);
  char16_t name[32], value[16];
  char digits[16];
  for (int i = 0; i < NUMBERS; i++) {
    snprintf(digits, sizeof digits, "%d", e->numbers[i]);
    e->writeSetting(widen(numberNames[i], name), widen(digits, value));
  }
  for (int i = 0; i < STRINGS; i++) e->writeSetting(widen(stringNames[i], name), e->strings[i]);
}

void ReleaseNative64(int64_t pointer)
{
  Engine *e = (Engine *)(intptr_t)pointer;
  for (int i = 0; i < STRINGS; i++) free(e->strings[i]);
  free(e->gadgetPath);
  free(e);
}
