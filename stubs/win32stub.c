/*
 * Stand-in for the Windows DLLs shell32, user32, kernel32 and netapi32 that SOLTATOR.CommonControl
 * calls. Mono loads it in their place through the dllmap of SOLTATOR.CommonControl.dll.config
 * (os="!windows"); on Windows the real DLLs load. Windows' shell icons, its native list view and its
 * network are not rebuilt: only what the library's calls need is answered. Paths come with '\' as
 * the separator, as Windows takes them.
 */
#include <ctype.h>
#include <dlfcn.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

static char *unix_path(const char *path)
{
    char *copy = strdup(path), *c;
    for (c = copy; *c; c++)
        if (*c == '\\')
            *c = '/';
    return copy;
}

/* shell32 */

#define SHGFI_PIDL 0x8
#define SHGFI_USEFILEATTRIBUTES 0x10

typedef struct {
    void *hIcon;
    int iIcon;
    unsigned dwAttributes;
    char szDisplayName[260];
    char szTypeName[80];
} SHFILEINFO;

/* The icon index: 1 for a folder, 2 for a name without extension, 3 to 92 by the extension, and
   100 plus the CSIDL for a PIDL made by SHGetSpecialFolderLocation. The image list is handle 1. */
void *SHGetFileInfo(const void *path, unsigned attributes, SHFILEINFO *info, unsigned size, unsigned flags)
{
    if (flags & SHGFI_PIDL) {
        info->iIcon = 100 + ((const unsigned short *)path)[1];
    } else {
        char *name = unix_path(path), *dot = strrchr(name, '.');
        struct stat st;
        if (!(flags & SHGFI_USEFILEATTRIBUTES) && stat(name, &st) == 0 && S_ISDIR(st.st_mode))
            info->iIcon = 1;
        else if (dot == NULL || strchr(dot, '/'))
            info->iIcon = 2;
        else
            for (info->iIcon = 3; *++dot;)
                info->iIcon = (info->iIcon * 31 + tolower((unsigned char)*dot)) % 90 + 3;
        free(name);
    }
    return (void *)1;
}

/* The PIDL is one item holding the CSIDL, ended by a zero length; the caller frees it with free(). */
int SHGetSpecialFolderLocation(void *owner, int csidl, unsigned short **pidl)
{
    unsigned short *item = malloc(3 * sizeof(unsigned short));
    item[0] = 4;
    item[1] = (unsigned short)csidl;
    item[2] = 0;
    *pidl = item;
    return 0;
}

#define FO_MOVE 1
#define FO_COPY 2

typedef struct {
    void *hwnd;
    unsigned wFunc;
    const uint16_t *pFrom;
    const uint16_t *pTo;
    unsigned short fFlags;
    int fAnyOperationsAborted;
    void *hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCT;

/* The UTF-16 path as UTF-8, with '/' for '\'. */
static char *unix_path_utf16(const uint16_t *text)
{
    size_t length = 0;
    char *path, *at;
    while (text[length])
        length++;
    path = at = malloc(3 * length + 1);
    for (; *text; text++) {
        unsigned c = *text == '\\' ? '/' : *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) {
            *at++ = c;
        } else if (c < 0x800) {
            *at++ = 0xC0 | c >> 6;
            *at++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *at++ = 0xE0 | c >> 12;
            *at++ = 0x80 | (c >> 6 & 0x3F);
            *at++ = 0x80 | (c & 0x3F);
        } else {
            *at++ = 0xF0 | c >> 18;
            *at++ = 0x80 | (c >> 12 & 0x3F);
            *at++ = 0x80 | (c >> 6 & 0x3F);
            *at++ = 0x80 | (c & 0x3F);
        }
    }
    *at = 0;
    return path;
}

/* Moves (mv) or copies (cp -R) each file or folder of the double-null-ended pFrom into pTo
   (SHFileOperationW: the strings are UTF-16). */
int SHFileOperation(SHFILEOPSTRUCT *op)
{
    const uint16_t *from;
    char *to = unix_path_utf16(op->pTo);
    int result = 0, status;
    if (op->wFunc != FO_MOVE && op->wFunc != FO_COPY)
        result = 1;
    for (from = op->pFrom; result == 0 && *from;) {
        char *source = unix_path_utf16(from);
        char *move[] = { "mv", "--", source, to, NULL }, *copy[] = { "cp", "-R", "--", source, to, NULL };
        char **command = op->wFunc == FO_MOVE ? move : copy;
        pid_t pid;
        if (posix_spawnp(&pid, command[0], NULL, NULL, command, environ) != 0
            || waitpid(pid, &status, 0) != pid || !WIFEXITED(status) || WEXITSTATUS(status) != 0)
            result = 1;
        free(source);
        while (*from++)
            ;
    }
    free(to);
    return result;
}

/* user32: there is no native list view under Mono to take the icon. */
intptr_t SendMessage(void *hwnd, unsigned msg, intptr_t wParam, intptr_t lParam)
{
    return 0;
}

/* kernel32 */

unsigned MoveFile(const char *existing, const char *destination)
{
    char *from = unix_path(existing), *to = unix_path(destination);
    int result = rename(from, to) == 0;
    free(from);
    free(to);
    return result;
}

void *LoadLibrary(const char *path)
{
    char *name = unix_path(path);
    void *module = dlopen(name, RTLD_NOW | RTLD_LOCAL);
    free(name);
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}

/* An HLOCAL here is the malloc'd block itself. */
void *LocalLock(void *memory)
{
    return memory;
}

int LocalUnlock(void *memory)
{
    return 0;
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}

/* netapi32: this machine is the one computer on the network, and its shares are the sections of a
   Samba configuration file (SMB_CONF_PATH, else /etc/samba/smb.conf). Strings are UTF-16. */

#define NERR_Success 0
#define ERROR_BAD_NETPATH 53
#define STYPE_DISKTREE 0
#define STYPE_PRINTQ 1

typedef struct {
    unsigned platform_id;
    uint16_t *name;
} SERVER_INFO_100;

typedef struct {
    uint16_t *netname;
    unsigned type;
    uint16_t *remark;
    unsigned permissions, max_uses, current_uses;
    uint16_t *path, *passwd;
} SHARE_INFO_2;

/* Writes the UTF-8 text as UTF-16 at *at, moves *at past it and returns where it starts. */
static uint16_t *put_utf16(uint16_t **at, const char *text)
{
    uint16_t *start = *at;
    const unsigned char *p = (const unsigned char *)text;
    while (*p) {
        unsigned c = *p++, more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && (*p & 0xC0) == 0x80)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            *(*at)++ = 0xD800 | c >> 10;
            c = 0xDC00 | (c & 0x3FF);
        }
        *(*at)++ = c;
    }
    *(*at)++ = 0;
    return start;
}

int NetServerEnum(const uint16_t *server, unsigned level, void **buffer, unsigned max_length,
                  unsigned *read, unsigned *total, unsigned type, const uint16_t *domain, unsigned *resume)
{
    char host[256] = "";
    SERVER_INFO_100 *info;
    uint16_t *strings;
    gethostname(host, sizeof host - 1);
    info = malloc(sizeof *info + (strlen(host) + 1) * sizeof(uint16_t));
    strings = (uint16_t *)(info + 1);
    info->platform_id = 500;
    info->name = put_utf16(&strings, host);
    *buffer = info;
    *read = *total = 1;
    return NERR_Success;
}

int NetShareEnum(const uint16_t *server, unsigned level, void **buffer, unsigned max_length,
                 unsigned *read, unsigned *total, unsigned *resume)
{
    char host[256] = "", names[256][128], line[1024], key[64], value[16];
    int printable[256], count = 0, current = -1, i;
    size_t length = 0;
    const char *conf = getenv("SMB_CONF_PATH");
    FILE *file;
    SHARE_INFO_2 *shares;
    uint16_t *strings;

    *buffer = NULL;
    *read = *total = 0;
    gethostname(host, sizeof host - 1);
    while (server && *server == '\\')
        server++;
    for (i = 0; server && server[i] < 128 && host[i] && tolower(server[i]) == tolower((unsigned char)host[i]); i++)
        ;
    if (!server || server[i] || host[i])
        return ERROR_BAD_NETPATH;

    file = fopen(conf ? conf : "/etc/samba/smb.conf", "r");
    while (file && fgets(line, sizeof line, file)) {
        char *text = line + strspn(line, " \t");
        if (*text == '[' && strchr(text, ']')) {
            *strchr(text, ']') = 0;
            current = strcasecmp(text + 1, "global") == 0 || count == 256 ? -1 : count++;
            if (current >= 0) {
                snprintf(names[current], sizeof names[current], "%s", text + 1);
                printable[current] = 0;
                length += strlen(text);
            }
        } else if (current >= 0 && sscanf(text, "%63[^=]= %15s", key, value) == 2) {
            for (i = strlen(key); i > 0 && isspace((unsigned char)key[i - 1]); i--)
                key[i - 1] = 0;
            if (strcasecmp(key, "printable") == 0)
                printable[current] = strcasecmp(value, "yes") == 0 || strcasecmp(value, "true") == 0 || strcmp(value, "1") == 0;
        }
    }
    if (file)
        fclose(file);

    shares = malloc(count * sizeof *shares + length * sizeof(uint16_t) + 1);
    strings = (uint16_t *)(shares + count);
    memset(shares, 0, count * sizeof *shares);
    for (i = 0; i < count; i++) {
        shares[i].netname = put_utf16(&strings, names[i]);
        shares[i].type = printable[i] ? STYPE_PRINTQ : STYPE_DISKTREE;
    }
    *buffer = shares;
    *read = *total = count;
    return NERR_Success;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NERR_Success;
}
