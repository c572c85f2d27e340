/*
 * Stand-in for the two Windows API calls PrisaVan makes, for running it under Mono on Linux:
 * kernel32's GetTickCount64 (milliseconds since boot) and user32's RegisterWindowMessage
 * (a stable message id of 0xC000 or more for each name). Not part of the product.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

uint64_t GetTickCount64(void)
{
    struct timespec now;
    clock_gettime(CLOCK_BOOTTIME, &now);
    return (uint64_t)now.tv_sec * 1000 + (uint64_t)now.tv_nsec / 1000000;
}

#define MAX_MESSAGES 0x4000
static uint16_t *names[MAX_MESSAGES];
static unsigned count;
static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;

static size_t length(const uint16_t *name)
{
    size_t n = 0;
    while (name[n]) n++;
    return n;
}

/* Mono passes a CharSet.Unicode string as UTF-16. */
unsigned int RegisterWindowMessageW(const uint16_t *name)
{
    unsigned int id = 0;
    size_t size;
    unsigned i;
    if (name == NULL || name[0] == 0) return 0;
    size = (length(name) + 1) * sizeof(uint16_t);
    pthread_mutex_lock(&gate);
    for (i = 0; i < count && id == 0; i++)
        if (memcmp(names[i], name, size) == 0) id = 0xC000 + i;
    if (id == 0 && count < MAX_MESSAGES && (names[count] = malloc(size)) != NULL)
    {
        memcpy(names[count], name, size);
        id = 0xC000 + count++;
    }
    pthread_mutex_unlock(&gate);
    return id;
}

unsigned int RegisterWindowMessage(const uint16_t *name)
{
    return RegisterWindowMessageW(name);
}
