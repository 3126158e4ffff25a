/*
 * kernel32.c: replacement for the two ini calls of Windows' kernel32 that ClsIni uses
 * (GetPrivateProfileString, WritePrivateProfileString), for running under Mono on Linux.
 * Built by the build into libkernel32.so beside the assembly; Mono finds it for DllImport("kernel32").
 * Sections and keys match case-insensitively, '\' counts as a path separator.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdint.h>

/* 把 '\' 换成 '/' */
static char *fix_path(const char *sPath)
{
    char *s = strdup(sPath);
    for (char *p = s; *p; p++)
        if (*p == '\\')
            *p = '/';
    return s;
}

/* 读出整个文件，末尾补 '\0'；没有文件返回 NULL */
static char *read_all(const char *sFile)
{
    FILE *f = fopen(sFile, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *s = malloc(n + 1);
    s[fread(s, 1, n, f)] = '\0';
    fclose(f);
    return s;
}

/* 去掉首尾空白，返回长度 */
static size_t trim(const char **p, size_t n)
{
    while (n && isspace((unsigned char)**p)) { (*p)++; n--; }
    while (n && isspace((unsigned char)(*p)[n - 1])) n--;
    return n;
}

static int same(const char *a, size_t n, const char *b)
{
    return strlen(b) == n && strncasecmp(a, b, n) == 0;
}

/*
 * 在 s 中找节 section 的键 key。
 * 找到时 pLine、pLineEnd 为该行，pValue、pValueLen 为其值；返回 1。
 * *pInsert 为新键插入处：节的末尾，没有节时为 NULL。
 */
static int find_key(char *s, const char *section, const char *key, char **pLine, char **pLineEnd,
                    const char **pValue, size_t *pValueLen, char **pInsert)
{
    int bInSection = 0;
    *pInsert = NULL;
    for (char *line = s; *line; )
    {
        char *end = strchr(line, '\n');
        end = end ? end + 1 : line + strlen(line);
        const char *p = line;
        size_t n = trim(&p, end - line);
        if (n && *p == '[')
        {
            const char *q = memchr(p, ']', n);
            const char *name = p + 1;
            bInSection = q && same(name, trim(&name, q - p - 1), section);
            if (bInSection)
                *pInsert = end;
        }
        else if (bInSection && n)
        {
            const char *eq = memchr(p, '=', n);
            if (eq && same(p, trim(&p, eq - p), key))
            {
                *pLine = line;
                *pLineEnd = end;
                *pValue = eq + 1;
                *pValueLen = trim(pValue, end - eq - 1);
                return 1;
            }
            *pInsert = end;
        }
        line = end;
    }
    return 0;
}

uint32_t GetPrivateProfileString(const char *section, const char *key, const char *def,
                                 char *retVal, uint32_t size, const char *filePath)
{
    char *sFile = fix_path(filePath);
    char *s = read_all(sFile);
    free(sFile);
    char *pLine, *pLineEnd, *pInsert;
    const char *value = def ? def : "";
    size_t n = strlen(value);
    if (s && find_key(s, section, key, &pLine, &pLineEnd, &value, &n, &pInsert))
    {
        if (n >= 2 && (value[0] == '"' || value[0] == '\'') && value[n - 1] == value[0])
        {
            value++;
            n -= 2;
        }
    }
    else
        n = trim(&value, n);
    if (size == 0)
        n = 0;
    else
    {
        if (n > size - 1)
            n = size - 1;
        memcpy(retVal, value, n);
        retVal[n] = '\0';
    }
    free(s);
    return (uint32_t)n;
}

int64_t WritePrivateProfileString(const char *section, const char *key, const char *val, const char *filePath)
{
    char *sFile = fix_path(filePath);
    char *s = read_all(sFile);
    if (!s)
        s = strdup("");
    char *pLine, *pLineEnd, *pInsert;
    const char *value;
    size_t n;
    FILE *f = fopen(sFile, "wb");
    free(sFile);
    if (!f)
    {
        free(s);
        return 0;
    }
    if (find_key(s, section, key, &pLine, &pLineEnd, &value, &n, &pInsert))
    {
        fwrite(s, 1, pLine - s, f);
        fprintf(f, "%s=%s\n", key, val);
        fputs(pLineEnd, f);
    }
    else if (pInsert)
    {
        fwrite(s, 1, pInsert - s, f);
        if (pInsert > s && pInsert[-1] != '\n')
            fputc('\n', f);
        fprintf(f, "%s=%s\n", key, val);
        fputs(pInsert, f);
    }
    else
    {
        fputs(s, f);
        if (*s && s[strlen(s) - 1] != '\n')
            fputc('\n', f);
        fprintf(f, "[%s]\n%s=%s\n", section, key, val);
    }
    fclose(f);
    free(s);
    return 1;
}
