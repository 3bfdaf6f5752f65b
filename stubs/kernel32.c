/*
 * Stand-in for the two kernel32 calls that frmMain imports, GetPrivateProfileString and
 * WritePrivateProfileString, for Linux, where there is no kernel32. It is built as
 * libkernel32.so beside WebSrv.exe, where Mono looks for it, and reads and writes INI files.
 * Section and key names match without regard to case; '\' in a path is a separator.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define LINE_MAX_LEN 4096

/* Turns a Windows path into a Unix one. */
static void unix_path(const char *path, char *out, size_t size)
{
    size_t i;
    for (i = 0; path[i] != '\0' && i + 1 < size; i++)
    {
        out[i] = path[i] == '\\' ? '/' : path[i];
    }
    out[i] = '\0';
}

/* Cuts the blanks and the line end off both sides of s, in place. */
static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
    {
        s++;
    }
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
    {
        *--end = '\0';
    }
    return s;
}

/* For "[name]" sets name to the section's name and returns 1. */
static int section_name(char *line, char **name)
{
    char *s = trim(line);
    size_t len = strlen(s);
    if (len < 2 || s[0] != '[' || s[len - 1] != ']')
    {
        return 0;
    }
    s[len - 1] = '\0';
    *name = trim(s + 1);
    return 1;
}

/* For "key=value" sets key and value and returns 1. */
static int key_value(char *line, char **key, char **value)
{
    char *eq = strchr(line, '=');
    if (eq == NULL)
    {
        return 0;
    }
    *eq = '\0';
    *key = trim(line);
    *value = trim(eq + 1);
    return 1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *retVal, int size, const char *filePath)
{
    char path[LINE_MAX_LEN], line[LINE_MAX_LEN], *name, *k, *v;
    const char *found = def != NULL ? def : "";
    int in_section = 0, len;
    FILE *f;

    unix_path(filePath, path, sizeof path);
    f = fopen(path, "r");
    while (f != NULL && fgets(line, sizeof line, f) != NULL)
    {
        if (section_name(line, &name))
        {
            in_section = strcasecmp(name, section) == 0;
        }
        else if (in_section && key_value(line, &k, &v) && strcasecmp(k, key) == 0)
        {
            found = v;
            break;
        }
    }

    if (size <= 0)
    {
        len = 0;
    }
    else
    {
        len = (int)strlen(found);
        if (len > size - 1)
        {
            len = size - 1;
        }
        memcpy(retVal, found, len);
        retVal[len] = '\0';
    }
    if (f != NULL)
    {
        fclose(f);
    }
    return len;
}

long long WritePrivateProfileString(const char *section, const char *key, const char *val,
                                    const char *filePath)
{
    char path[LINE_MAX_LEN], line[LINE_MAX_LEN], copy[LINE_MAX_LEN], *name, *k, *v;
    char *text = NULL;
    size_t text_len = 0;
    int in_section = 0, section_seen = 0, written = 0;
    FILE *in, *out;

    unix_path(filePath, path, sizeof path);

    /* The whole file is read first, then written again with the key set. */
    in = fopen(path, "r");
    out = open_memstream(&text, &text_len);
    if (out == NULL)
    {
        if (in != NULL)
        {
            fclose(in);
        }
        return 0;
    }
    while (in != NULL && fgets(line, sizeof line, in) != NULL)
    {
        strcpy(copy, line);
        if (section_name(copy, &name))
        {
            if (in_section && !written)
            {
                /* The key was not in its section: it goes at the section's end. */
                fprintf(out, "%s=%s\n", key, val);
                written = 1;
            }
            in_section = strcasecmp(name, section) == 0;
            section_seen |= in_section;
        }
        else if (in_section && !written && key_value(copy, &k, &v) && strcasecmp(k, key) == 0)
        {
            fprintf(out, "%s=%s\n", k, val);
            written = 1;
            continue;
        }
        fputs(line, out);
        if (strchr(line, '\n') == NULL)
        {
            fputc('\n', out);
        }
    }
    if (!written)
    {
        if (!section_seen)
        {
            fprintf(out, "[%s]\n", section);
        }
        fprintf(out, "%s=%s\n", key, val);
    }
    if (in != NULL)
    {
        fclose(in);
    }
    fclose(out);

    out = fopen(path, "w");
    if (out == NULL)
    {
        free(text);
        return 0;
    }
    fwrite(text, 1, text_len, out);
    fclose(out);
    free(text);
    return 1;
}
