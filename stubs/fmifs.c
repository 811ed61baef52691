/* Stand-in for fmifs.dll's FormatEx off Windows, where the USB key is an image file (usb_keys.h): formats the
   first partition of the key as FAT32 with Debian's mkfs.fat (dosfstools), telling the callback what Windows
   tells it. */
#include <fcntl.h>
#include <sys/wait.h>
#include "usb_keys.h"

#define PROGRESS 0
#define FSNOTSUPPORTED 7
#define DONE 11
#define CLUSTERSIZETOOSMALL 16
#define FAT32_MAX_CLUSTERS 0x0FFFFFF5
#define FAT32_MIN_CLUSTERS 65525 /* fewer is no FAT32: Windows refuses it, mkfs.fat only warns */

typedef unsigned char (*PFMIFSCALLBACK)(int command, uint32_t subAction, void *actionInfo);

static int equals(const uint16_t *wide, const char *text)
{
    while (*text && *wide == (uint16_t)*text)
        wide++, text++;
    return *wide == 0 && *text == 0;
}

static int run_mkfs(char *path, uint32_t lba, uint32_t count, uint32_t clusterSize, const char *label)
{
    char sectorsPerCluster[16], hidden[16], blocks[16];
    char *argv[16] = { "mkfs.fat", "-F", "32", "-S", "512", "-s", sectorsPerCluster, "-h", hidden, "--offset", hidden };
    int argc = 11, status;
    pid_t child;

    snprintf(sectorsPerCluster, sizeof sectorsPerCluster, "%u", clusterSize / 512);
    snprintf(hidden, sizeof hidden, "%u", lba);
    snprintf(blocks, sizeof blocks, "%u", count / 2); /* mkfs.fat counts blocks of 1024 bytes */
    if (label[0])
    {
        argv[argc++] = "-n";
        argv[argc++] = (char *)label;
    }
    argv[argc++] = path;
    argv[argc++] = blocks;
    argv[argc] = NULL;

    child = fork();
    if (child == 0)
    {
        int quiet = open("/dev/null", O_WRONLY);
        dup2(quiet, STDOUT_FILENO);
        execvp(argv[0], argv);
        _exit(127);
    }
    return child > 0 && waitpid(child, &status, 0) == child && WIFEXITED(status) && WEXITSTATUS(status) == 0;
}

void FormatEx(const uint16_t *driveRoot, int mediaFlag, const uint16_t *format, const uint16_t *label,
              unsigned char quickFormat, uint32_t clusterSize, PFMIFSCALLBACK callback)
{
    char path[4096], name[12];
    uint32_t lba = 0, count = 0, info = 0, clusters;
    int fd, length = 0, formatted;

    if (!equals(format, "FAT32"))
    {
        callback(FSNOTSUPPORTED, 0, &info);
        return;
    }

    if (key_image((char)driveRoot[0], path, sizeof path) && (fd = open(path, O_RDONLY)) >= 0)
    {
        first_partition(fd, &lba, &count);
        close(fd);
    }
    clusters = clusterSize >= 512 ? count / (clusterSize / 512) : 0;

    if (clusters > FAT32_MAX_CLUSTERS)
    {
        callback(CLUSTERSIZETOOSMALL, 0, &info);
        return;
    }

    while (label && label[length] && length < 11)
    {
        name[length] = (char)label[length];
        length++;
    }
    name[length] = 0;

    callback(PROGRESS, 0, &info);
    formatted = clusters >= FAT32_MIN_CLUSTERS && run_mkfs(path, lba, count, clusterSize, name);
    if (formatted)
    {
        info = 100;
        callback(PROGRESS, 0, &info);
    }
    info = formatted;
    callback(DONE, 0, &info);
}
