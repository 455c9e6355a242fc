/*
 * Stand-in for the two Windows Kernel32 timer functions that Functions.HiPerfTimer calls,
 * for running the library under Mono off Windows. The library's build compiles it to
 * libkernel32.so, and HaloMapIO.dll.config maps Kernel32.dll onto it.
 * The counter is a monotonic clock in nanoseconds, so the frequency is 1,000,000,000.
 */
#include <stdint.h>
#include <time.h>

int QueryPerformanceFrequency(int64_t *frequency)
{
	*frequency = 1000000000;
	return 1;
}

int QueryPerformanceCounter(int64_t *count)
{
	struct timespec now;

	clock_gettime(CLOCK_MONOTONIC, &now);
	*count = (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
	return 1;
}
