/*
 * A Susie archive plug-in ("00AM") built as a Linux shared library with the .spi extension, standing
 * in for the Windows plug-ins that SusieCenterControl loads. It hands the archive work to libarchive,
 * so it reads zip, tar, lzh and the other formats that libarchive reads. An entry's position is its
 * number among the archive's files; folders are not listed. Paths use '\' as the separator, as on
 * Windows, in what it takes and in what it answers.
 */
#include <archive.h>
#include <archive_entry.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SPI_ALL_RIGHT 0
#define SPI_UNKNOWN_FORMAT 2
#define SPI_FILE_WRITE_ERROR 7

#pragma pack(push, 1)
typedef struct {
    unsigned char method[8];
    uint32_t position, compsize, filesize, timestamp;
    char path[200], filename[200];
    uint32_t crc;
} fileInfo;
#pragma pack(pop)

static char *unix_path(const char *path)
{
    char *copy = strdup(path), *c;
    for (c = copy; *c; c++)
        if (*c == '\\')
            *c = '/';
    return copy;
}

static struct archive *open_archive(const char *filename)
{
    struct archive *archive = archive_read_new();
    char *name = unix_path(filename);
    archive_read_support_filter_all(archive);
    archive_read_support_format_all(archive);
    if (archive_read_open_filename(archive, name, 10240) != ARCHIVE_OK) {
        archive_read_free(archive);
        archive = NULL;
    }
    free(name);
    return archive;
}

/* The next entry that is not a folder, or NULL at the end. */
static struct archive_entry *next_file(struct archive *archive)
{
    struct archive_entry *entry;
    while (archive_read_next_header(archive, &entry) == ARCHIVE_OK)
        if (archive_entry_filetype(entry) != AE_IFDIR)
            return entry;
    return NULL;
}

static const char *entry_name(struct archive_entry *entry)
{
    const char *name = archive_entry_pathname_utf8(entry);
    return name ? name : archive_entry_pathname(entry);
}

int GetPluginInfo(int infono, char *buf, int buflen)
{
    static const char *info[] = { "00AM", "libarchive archive plug-in", "*.zip;*.tar;*.tgz;*.lzh;*.7z", "Archives" };
    if (infono < 0 || infono > 3 || buflen <= 0)
        return 0;
    snprintf(buf, buflen, "%s", info[infono]);
    return strlen(buf);
}

int IsSupported(const char *filename, const void *header)
{
    struct archive *archive = open_archive(filename);
    int supported = archive != NULL && next_file(archive) != NULL;
    if (archive)
        archive_read_free(archive);
    return supported;
}

/* Answers a malloc'd array of fileInfo, ended by a record whose method starts with 0. */
int GetArchiveInfo(const char *buf, int32_t len, uint32_t flag, void **lphInf)
{
    struct archive *archive = open_archive(buf);
    struct archive_entry *entry;
    fileInfo *infos = calloc(1, sizeof *infos);
    uint32_t count = 0;
    if (archive == NULL) {
        free(infos);
        return SPI_UNKNOWN_FORMAT;
    }
    while ((entry = next_file(archive)) != NULL) {
        const char *name = entry_name(entry), *slash = strrchr(name, '/');
        fileInfo *info;
        char *c;
        infos = realloc(infos, (count + 2) * sizeof *infos);
        info = memset(&infos[count], 0, 2 * sizeof *infos);
        snprintf((char *)info->method, sizeof info->method, "%s", "arc");
        info->position = count++;
        info->compsize = info->filesize = (uint32_t)archive_entry_size(entry);
        info->timestamp = (uint32_t)archive_entry_mtime(entry);
        snprintf(info->path, sizeof info->path, "%.*s", slash ? (int)(slash - name + 1) : 0, name);
        snprintf(info->filename, sizeof info->filename, "%s", slash ? slash + 1 : name);
        for (c = info->path; *c; c++)
            if (*c == '/')
                *c = '\\';
    }
    archive_read_free(archive);
    *lphInf = infos;
    return SPI_ALL_RIGHT;
}

/* Writes the file at position len into the folder dest, under its own name. */
int GetFile(const char *src, int32_t len, const char *dest, uint32_t flag, void *progress, int32_t lData)
{
    struct archive *archive = open_archive(src);
    struct archive_entry *entry = NULL;
    int32_t i;
    const char *name, *slash;
    char *folder, *path;
    FILE *file;
    char block[8192];
    la_ssize_t size;
    int result = SPI_FILE_WRITE_ERROR;
    if (archive == NULL)
        return SPI_UNKNOWN_FORMAT;
    for (i = 0; i <= len && (entry = next_file(archive)) != NULL; i++)
        ;
    if (entry == NULL) {
        archive_read_free(archive);
        return SPI_UNKNOWN_FORMAT;
    }
    name = entry_name(entry);
    slash = strrchr(name, '/');
    folder = unix_path(dest);
    path = malloc(strlen(folder) + strlen(name) + 2);
    sprintf(path, "%s/%s", folder, slash ? slash + 1 : name);
    if ((file = fopen(path, "wb")) != NULL) {
        while ((size = archive_read_data(archive, block, sizeof block)) > 0)
            fwrite(block, 1, size, file);
        if (fclose(file) == 0 && size == 0)
            result = SPI_ALL_RIGHT;
    }
    free(path);
    free(folder);
    archive_read_free(archive);
    return result;
}
