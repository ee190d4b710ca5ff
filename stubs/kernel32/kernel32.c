/*
 * Stand-in for Windows' kernel32.dll, built as libkernel32.so: only the functions the libraries
 * import. LoadLibraryW, GetProcAddress, FreeLibrary and GetLastError go to dlopen, dlsym and
 * dlclose; GetPrivateProfileString and WritePrivateProfileString read and write a real INI file.
 * Mono finds it through the dllmap in each assembly's .dll.config.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127

static __thread int last_error;

void *LoadLibraryW(const uint16_t *file_name)
{
    char name[4096];
    size_t n = 0;
    /* UTF-16 to UTF-8 for the characters of the Basic Multilingual Plane. */
    for (; *file_name && n < sizeof name - 4; file_name++) {
        uint16_t c = *file_name;
        if (c < 0x80) {
            name[n++] = (char)c;
        } else if (c < 0x800) {
            name[n++] = (char)(0xC0 | c >> 6);
            name[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            name[n++] = (char)(0xE0 | c >> 12);
            name[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            name[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    name[n] = 0;
    void *module = dlopen(name, RTLD_NOW);
    if (!module)
        last_error = ERROR_MOD_NOT_FOUND;
    return module;
}

void *GetProcAddress(void *module, const char *proc_name)
{
    void *proc = dlsym(module, proc_name);
    if (!proc)
        last_error = ERROR_PROC_NOT_FOUND;
    return proc;
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}

int GetLastError(void)
{
    return last_error;
}

/* Reads the whole file; a missing file reads as empty. */
static char *read_file(const char *file_name)
{
    FILE *f = fopen(file_name, "rb");
    long size = 0;
    if (f && fseek(f, 0, SEEK_END) == 0)
        size = ftell(f);
    char *text = calloc(1, size + 1);
    if (f) {
        rewind(f);
        size = (long)fread(text, 1, size, f);
        text[size] = 0;
        fclose(f);
    }
    return text;
}

static const char *skip_blanks(const char *s, const char *end)
{
    while (s < end && (*s == ' ' || *s == '\t'))
        s++;
    return s;
}

static const char *trim_end(const char *start, const char *end)
{
    while (end > start && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r'))
        end--;
    return end;
}

static int same_name(const char *name, const char *start, const char *end)
{
    return strlen(name) == (size_t)(end - start) && strncasecmp(name, start, end - start) == 0;
}

/*
 * Finds the key in the section. Returns its line, with the value's bounds, or NULL; sets
 * *section_end to where the section's lines end (NULL if there is no such section).
 */
static const char *find_key(const char *text, const char *section, const char *key,
                            const char **value, const char **value_end, const char **section_end)
{
    int in_section = 0;
    *section_end = NULL;
    for (const char *line = text; *line;) {
        const char *eol = strchr(line, '\n');
        const char *next = eol ? eol + 1 : line + strlen(line);
        const char *end = trim_end(line, eol ? eol : next);
        const char *s = skip_blanks(line, end);
        if (s < end && *s == '[') {
            const char *close = memchr(s, ']', end - s);
            if (in_section)
                return NULL;
            in_section = close && same_name(section, skip_blanks(s + 1, close), trim_end(s + 1, close));
            if (in_section)
                *section_end = next;
        } else if (in_section) {
            const char *eq = memchr(s, '=', end - s);
            if (eq && same_name(key, s, trim_end(s, eq))) {
                *value = skip_blanks(eq + 1, end);
                *value_end = end;
                return line;
            }
            if (s < end)
                *section_end = next;
        }
        line = next;
    }
    return NULL;
}

unsigned int GetPrivateProfileString(const char *section, const char *key, const char *default_value,
                                     char *returned, int size, const char *file_name)
{
    char *text = read_file(file_name);
    const char *value = default_value ? default_value : "";
    const char *value_end = value + strlen(value), *section_end;
    find_key(text, section, key, &value, &value_end, &section_end);
    size_t length = (size_t)(value_end - value);
    if (size <= 0) {
        free(text);
        return 0;
    }
    if (length > (size_t)size - 1)
        length = (size_t)size - 1;
    memcpy(returned, value, length);
    returned[length] = 0;
    free(text);
    return (unsigned int)length;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file_name)
{
    char *text = read_file(file_name);
    const char *old_value, *old_value_end, *section_end;
    const char *line = find_key(text, section, key, &old_value, &old_value_end, &section_end);
    FILE *f = fopen(file_name, "wb");
    if (!f) {
        free(text);
        return 0;
    }
    if (line) {
        /* Replace the value on the key's line. */
        fwrite(text, 1, old_value - text, f);
        fputs(value, f);
        fputs(old_value_end, f);
    } else if (section_end) {
        /* Add the key at the end of the section. */
        fwrite(text, 1, section_end - text, f);
        if (section_end > text && section_end[-1] != '\n')
            fputs("\n", f);
        fprintf(f, "%s=%s\n", key, value);
        fputs(section_end, f);
    } else {
        fputs(text, f);
        if (*text && text[strlen(text) - 1] != '\n')
            fputs("\n", f);
        fprintf(f, "[%s]\n%s=%s\n", section, key, value);
    }
    free(text);
    return fclose(f) == 0;
}
