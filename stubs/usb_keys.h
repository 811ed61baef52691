/* Shared by the Linux stand-ins for kernel32.dll and fmifs.dll: where the USB key images are.
   The environment variable USB_KEYS names a folder; X.img in it is the key attached as drive X:,
   on physical disk N = X - 'C'. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

/* Writes the image path of drive letter into path; 0 when no key folder is set. */
static int key_image(char letter, char *path, size_t size)
{
    const char *folder = getenv("USB_KEYS");
    if (folder == NULL || letter < 'D' || letter > 'Z')
        return 0;
    snprintf(path, size, "%s/%c.img", folder, letter);
    return 1;
}

/* First LBA and sector count of the first partition entry of the MBR; 0 for both when there is none. */
static void first_partition(int fd, uint32_t *lba, uint32_t *count)
{
    uint32_t entry[2] = { 0, 0 };
    pread(fd, entry, sizeof entry, 0x1C6);
    *lba = entry[0];
    *count = entry[1];
}
