/* Stand-in for the Windows kernel32 calls that the library makes, on POSIX: a mutex handle is
   a pthread mutex. */
#include <pthread.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

void Sleep(unsigned int ms)
{
    usleep(ms * 1000u);
}

unsigned int GetTickCount(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (unsigned int)(now.tv_sec * 1000 + now.tv_nsec / 1000000);
}

void *CreateMutexW(void *attributes, int initialOwner, const void *name)
{
    pthread_mutex_t *mutex = malloc(sizeof *mutex);
    pthread_mutex_init(mutex, NULL);
    if (initialOwner)
        pthread_mutex_lock(mutex);
    return mutex;
}

unsigned int WaitForSingleObject(void *handle, unsigned int ms)
{
    return pthread_mutex_lock(handle) == 0 ? 0 : 0xFFFFFFFFu;
}

int ReleaseMutex(void *handle)
{
    return pthread_mutex_unlock(handle) == 0;
}

int CloseHandle(void *handle)
{
    if (handle == NULL)
        return 0;
    pthread_mutex_destroy(handle);
    free(handle);
    return 1;
}
