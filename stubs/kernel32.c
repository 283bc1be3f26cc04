/* Stand-in for Windows' kernel32 profile calls, for Mono on Linux: built into libkernel32.so by
 * src/NorlaVo.csproj. Only the two functions that Config/JalroMexIniFile.cs imports, doing the INI
 * work on the file itself. Section and key names match regardless of case, spaces around names and
 * values are ignored, and a backslash in a path is a folder separator. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

/* Reads the whole file into a 0-ended buffer; a missing file reads as empty. */
static char *read_file(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    char *data;
    *len = 0;
    if (!f)
        return calloc(1, 1);
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    data = malloc(size + 1);
    *len = fread(data, 1, size, f);
    data[*len] = 0;
    fclose(f);
    return data;
}

static char *unix_path(const char *path)
{
    char *p = strdup(path), *c;
    for (c = p; *c; c++)
        if (*c == '\\')
            *c = '/';
    return p;
}

static void trim(const char **start, const char **end)
{
    while (*start < *end && isspace((unsigned char)**start))
        (*start)++;
    while (*end > *start && isspace((unsigned char)(*end)[-1]))
        (*end)--;
}

static int same_name(const char *start, const char *end, const char *name)
{
    const char *name_end = name + strlen(name);
    trim(&name, &name_end);
    return end - start == name_end - name && strncasecmp(start, name, end - start) == 0;
}

/* One line of the file: [start, end) without its line break, next is where the next line begins. */
struct line { const char *start, *end, *next; };

static int next_line(const char *pos, struct line *l)
{
    if (!*pos)
        return 0;
    l->start = pos;
    l->end = strchr(pos, '\n');
    if (!l->end)
        l->end = pos + strlen(pos);
    l->next = *l->end ? l->end + 1 : l->end;
    return 1;
}

/* Sets *name to a section header's name and returns 1, or returns 0 for any other line. */
static int section_name(struct line *l, const char **name, const char **name_end)
{
    const char *s = l->start, *e = l->end, *close;
    trim(&s, &e);
    if (s == e || *s != '[' || !(close = memchr(s, ']', e - s)))
        return 0;
    *name = s + 1;
    *name_end = close;
    trim(name, name_end);
    return 1;
}

/* Finds key=value in a line; *value is the text after '=', trimmed. */
static int key_is(struct line *l, const char *key, const char **value, const char **value_end)
{
    const char *eq = memchr(l->start, '=', l->end - l->start), *s = l->start, *e = eq;
    if (!eq)
        return 0;
    trim(&s, &e);
    if (!same_name(s, e, key))
        return 0;
    *value = eq + 1;
    *value_end = l->end;
    trim(value, value_end);
    return 1;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    char *path = unix_path(file);
    size_t len;
    char *data = read_file(path, &len);
    const char *pos = data, *name, *name_end, *v, *v_end;
    const char *cut = data + len, *resume = data + len; /* text in [cut, resume) is replaced */
    int in_section = 0, found_section = 0, found_key = 0;
    struct line l;

    while (!found_key && next_line(pos, &l)) {
        if (section_name(&l, &name, &name_end)) {
            in_section = same_name(name, name_end, section);
            if (in_section && !found_section) {
                found_section = 1;
                cut = resume = l.next;
            }
        } else if (in_section && key_is(&l, key, &v, &v_end)) {
            found_key = 1;
            cut = l.start;
            resume = l.next;
        } else if (in_section) {
            v = l.start;
            v_end = l.end;
            trim(&v, &v_end);
            if (v != v_end)
                cut = resume = l.next; /* a new key goes after the section's last line that isn't blank */
        }
        pos = l.next;
    }

    FILE *f = fopen(path, "wb");
    int ok = f != NULL;
    if (ok) {
        fwrite(data, 1, cut - data, f);
        if (cut > data && cut[-1] != '\n')
            fputc('\n', f);
        if (!found_section)
            fprintf(f, "[%s]\n", section);
        fprintf(f, "%s=%s\n", key, value);
        fwrite(resume, 1, data + len - resume, f);
        ok = fclose(f) == 0;
    }
    free(data);
    free(path);
    return ok;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer,
                            int size, const char *file)
{
    char *path = unix_path(file);
    size_t len;
    char *data = read_file(path, &len);
    const char *pos = data, *name, *name_end, *value = def, *value_end = def + strlen(def);
    int in_section = 0, n;
    struct line l;

    while (next_line(pos, &l)) {
        if (section_name(&l, &name, &name_end))
            in_section = same_name(name, name_end, section);
        else if (in_section && key_is(&l, key, &value, &value_end))
            break;
        pos = l.next;
    }
    n = value_end - value;
    if (n > size - 1)
        n = size - 1;
    memcpy(buffer, value, n);
    buffer[n] = 0;
    free(data);
    free(path);
    return n;
}
