/* Stand-in for the kernel32.dll functions that PRIDABEX declares (NativeMethods), off Windows, where the
   USB key is an image file (usb_keys.h). \\.\PHYSICALDRIVEN opens the whole image of disk N; \\.\X: opens
   the volume: the same image, every position shifted to the first partition. */
#include <fcntl.h>
#include <string.h>
#include <sys/stat.h>
#include "usb_keys.h"

#define INVALID_HANDLE_VALUE ((intptr_t)-1)
#define FIRST_HANDLE 0x10000 /* not file descriptors: the runtime may close what a SafeFileHandle holds */
#define MAX_HANDLES 64

#define FSCTL_LOCK_VOLUME 0x00090018
#define FSCTL_UNLOCK_VOLUME 0x0009001C
#define FSCTL_DISMOUNT_VOLUME 0x00090020
#define IOCTL_DISK_GET_DRIVE_GEOMETRY_EX 0x000700A0
#define IOCTL_DISK_SET_DRIVE_LAYOUT_EX 0x0007C054

static struct { int fd; off_t shift; } handles[MAX_HANDLES];

static int handle_index(intptr_t handle)
{
    intptr_t index = handle - FIRST_HANDLE;
    return index >= 0 && index < MAX_HANDLES && handles[index].fd > 0 ? (int)index : -1;
}

intptr_t CreateFileW(const uint16_t *fileName, uint32_t access, uint32_t share, void *security,
                     uint32_t disposition, uint32_t flags, void *templateFile)
{
    char name[64], path[4096];
    int length = 0, drive = 0, volume = 0, fd, index;
    while (fileName[length] && length < (int)sizeof name - 1)
    {
        name[length] = (char)fileName[length];
        length++;
    }
    name[length] = 0;

    if (sscanf(name, "\\\\.\\PHYSICALDRIVE%d", &drive) == 1)
        drive += 'C';
    else if (length == 6 && strncmp(name, "\\\\.\\", 4) == 0 && name[5] == ':')
        drive = name[4], volume = 1;

    if (!key_image((char)drive, path, sizeof path) || (fd = open(path, O_RDWR)) < 0)
        return INVALID_HANDLE_VALUE;

    for (index = 0; index < MAX_HANDLES && handles[index].fd > 0; index++)
        ;
    if (index == MAX_HANDLES)
    {
        close(fd);
        return INVALID_HANDLE_VALUE;
    }

    handles[index].fd = fd;
    handles[index].shift = 0;
    if (volume)
    {
        uint32_t lba, count;
        first_partition(fd, &lba, &count);
        handles[index].shift = (off_t)lba * 512;
    }
    return FIRST_HANDLE + index;
}

int SetFilePointerEx(intptr_t file, int64_t distance, int64_t *newPointer, uint32_t moveMethod)
{
    int index = handle_index(file);
    off_t position;
    if (index < 0 || (position = lseek(handles[index].fd, handles[index].shift + distance, SEEK_SET)) < 0)
        return 0;
    if (newPointer)
        *newPointer = position - handles[index].shift;
    return 1;
}

int ReadFile(intptr_t file, void *buffer, uint32_t toRead, uint32_t *bytesRead, void *overlapped)
{
    int index = handle_index(file);
    ssize_t done;
    if (index < 0 || (done = read(handles[index].fd, buffer, toRead)) < 0)
        return 0;
    *bytesRead = (uint32_t)done;
    return 1;
}

int WriteFile(intptr_t file, const void *buffer, uint32_t toWrite, uint32_t *bytesWritten, void *overlapped)
{
    int index = handle_index(file);
    ssize_t done;
    if (index < 0 || (done = write(handles[index].fd, buffer, toWrite)) < 0)
        return 0;
    *bytesWritten = (uint32_t)done;
    return 1;
}

int CloseHandle(intptr_t object)
{
    int index = handle_index(object);
    if (index < 0)
        return 0;
    close(handles[index].fd);
    handles[index].fd = 0;
    return 1;
}

int DeviceIoControl(intptr_t device, uint32_t code, void *inBuffer, uint32_t inSize,
                    void *outBuffer, uint32_t outSize, uint32_t *bytesReturned, void *overlapped)
{
    int index = handle_index(device);
    struct stat image;
    *bytesReturned = 0;
    if (index < 0)
        return 0;

    switch (code)
    {
    case FSCTL_LOCK_VOLUME:
    case FSCTL_UNLOCK_VOLUME:
    case FSCTL_DISMOUNT_VOLUME:
        return 1;

    case IOCTL_DISK_GET_DRIVE_GEOMETRY_EX:
    {
        /* DISK_GEOMETRY_EX as Windows fills it for a USB key */
        uint8_t *geometry = outBuffer;
        int64_t cylinders, size;
        uint32_t mediaType = 11, tracks = 255, sectors = 63, bytesPerSector = 512; /* RemovableMedia */
        if (outSize < 32 || fstat(handles[index].fd, &image) < 0)
            return 0;
        size = image.st_size;
        cylinders = size / (255 * 63 * 512);
        memcpy(geometry, &cylinders, 8);
        memcpy(geometry + 8, &mediaType, 4);
        memcpy(geometry + 12, &tracks, 4);
        memcpy(geometry + 16, &sectors, 4);
        memcpy(geometry + 20, &bytesPerSector, 4);
        memcpy(geometry + 24, &size, 8);
        *bytesReturned = 32;
        return 1;
    }

    case IOCTL_DISK_SET_DRIVE_LAYOUT_EX:
    {
        /* Writes the MBR from DRIVE_LAYOUT_INFORMATION_EX: Mbr.Signature at 8, entries of 144 bytes from 48 */
        const uint8_t *layout = inBuffer;
        uint8_t mbr[512];
        uint32_t count, i;
        if (inSize < 48 || pread(handles[index].fd, mbr, 512, 0) != 512)
            return 0;
        memcpy(&count, layout + 4, 4);
        memcpy(mbr + 0x1B8, layout + 8, 4);
        memset(mbr + 0x1BE, 0, 64);
        for (i = 0; i < count && i < 4 && 48 + 144 * (i + 1) <= inSize; i++)
        {
            const uint8_t *partition = layout + 48 + 144 * i;
            uint8_t *entry = mbr + 0x1BE + 16 * i;
            int64_t start, length;
            uint32_t lba, sectors;
            memcpy(&start, partition + 8, 8);
            memcpy(&length, partition + 16, 8);
            if (length == 0)
                continue;
            lba = (uint32_t)(start / 512);
            sectors = (uint32_t)(length / 512);
            entry[0] = partition[33] ? 0x80 : 0;
            entry[4] = partition[32];
            memcpy(entry + 8, &lba, 4);
            memcpy(entry + 12, &sectors, 4);
        }
        mbr[0x1FE] = 0x55;
        mbr[0x1FF] = 0xAA;
        return pwrite(handles[index].fd, mbr, 512, 0) == 512;
    }

    default:
        return 0;
    }
}
