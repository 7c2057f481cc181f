/*
 * Stand-in for the two calls of Windows' kernel32 that IniFile declares, GetPrivateProfileString
 * and WritePrivateProfileString, which Linux lacks. Built into libkernel32.so, it reads and writes
 * a real INI file as Windows does: [section] headers and key=value lines, names matched without
 * regard to case, every other line kept, and '\' in the path taken as a folder separator.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

struct Found
{
    long sectionEnd;            /* where a new key of the section goes; -1: no such section */
    long lineStart, lineEnd;    /* the key's line, without its line break; -1: no such key */
    const char *value;
    size_t valueLength;
};

static char *unixPath(const char *path)
{
    char *copy = strdup(path), *c;
    for (c = copy; *c; c++)
    {
        if (*c == '\\')
        {
            *c = '/';
        }
    }
    return copy;
}

/* The whole file as a string, or an empty one where there is no file. */
static char *readFile(const char *name)
{
    char *text;
    FILE *file = fopen(name, "rb");
    long size = 0;
    if (file != NULL && fseek(file, 0, SEEK_END) == 0)
    {
        size = ftell(file);
        rewind(file);
    }
    text = calloc(size + 1, 1);
    if (file != NULL)
    {
        size = fread(text, 1, size, file);
        text[size] = '\0';
        fclose(file);
    }
    return text;
}

static void trim(const char **begin, const char **end)
{
    while (*begin < *end && isspace((unsigned char)**begin))
    {
        (*begin)++;
    }
    while (*end > *begin && isspace((unsigned char)(*end)[-1]))
    {
        (*end)--;
    }
}

static int sameName(const char *begin, const char *end, const char *name)
{
    trim(&begin, &end);
    return (size_t)(end - begin) == strlen(name) && strncasecmp(begin, name, end - begin) == 0;
}

static void find(const char *text, const char *section, const char *key, struct Found *found)
{
    const char *line = text, *stop, *end, *next, *begin, *equals;
    int inSection = 0;
    found->sectionEnd = found->lineStart = -1;
    while (*line)
    {
        stop = end = line + strcspn(line, "\r\n");
        next = stop + (*stop == '\r');
        next += (*next == '\n');
        begin = line;
        trim(&begin, &end);
        if (begin < end && *begin == '[' && end[-1] == ']')
        {
            inSection = sameName(begin + 1, end - 1, section);
        }
        if (inSection && begin < end)
        {
            found->sectionEnd = next - text;
            equals = memchr(begin, '=', end - begin);
            if (equals != NULL && found->lineStart < 0 && sameName(begin, equals, key))
            {
                found->lineStart = line - text;
                found->lineEnd = stop - text;
                found->value = equals + 1;
                trim(&found->value, &end);
                found->valueLength = end - found->value;
            }
        }
        line = next;
    }
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *retVal, int size, const char *filePath)
{
    char *name = unixPath(filePath), *text = readFile(name);
    struct Found found;
    const char *value = def;
    size_t length = strlen(def);
    find(text, section, key, &found);
    if (found.lineStart >= 0)
    {
        value = found.value;
        length = found.valueLength;
    }
    if (length >= (size_t)size)
    {
        length = size - 1;
    }
    memcpy(retVal, value, length);
    retVal[length] = '\0';
    free(name);
    free(text);
    return (int)length;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *filePath)
{
    char *name = unixPath(filePath), *text = readFile(name);
    FILE *file = fopen(name, "wb");
    struct Found found;
    long length = strlen(text), at;
    int ok = file != NULL;
    find(text, section, key, &found);
    if (ok && found.lineStart >= 0)
    {
        fwrite(text, 1, found.lineStart, file);
        fprintf(file, "%s=%s", key, val);
        fputs(text + found.lineEnd, file);
    }
    else if (ok)
    {
        at = found.sectionEnd >= 0 ? found.sectionEnd : length;
        fwrite(text, 1, at, file);
        if (at > 0 && text[at - 1] != '\n')
        {
            fputs("\n", file);
        }
        if (found.sectionEnd < 0)
        {
            fprintf(file, "[%s]\n", section);
        }
        fprintf(file, "%s=%s\n", key, val);
        fputs(text + at, file);
    }
    if (ok)
    {
        ok = fclose(file) == 0;
    }
    free(name);
    free(text);
    return ok;
}
