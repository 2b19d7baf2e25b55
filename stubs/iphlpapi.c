/*
 * Stand-in for the two Windows calls that ETReporterClient's Analyzer makes, for Mono on Linux,
 * where iphlpapi.dll and kernel32 do not exist. The client's build compiles this file into
 * libiphlpapi.so and libkernel32.so beside ETReporterClient.exe.
 *
 * AllocateAndGetTcpExTableFromStack fills the same table as Windows does, from /proc/net/tcp:
 * a 4-byte count, then rows of 24 bytes (state, local address, local port, remote address,
 * remote port, process id), addresses and ports in network byte order. The table is allocated
 * with malloc, for the caller frees it with Marshal.FreeHGlobal. The process id is left 0 and the
 * rows stay in the kernel's order. GetProcessHeap is a plain stand-in: no heap is used.
 */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>
#include <arpa/inet.h>

/* MIB_TCP_STATE for each Linux TCP state (1 ESTABLISHED ... 11 CLOSING) */
static const uint32_t mib_state[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

void *GetProcessHeap(void)
{
	return NULL;
}

uint32_t AllocateAndGetTcpExTableFromStack(void **table, int order, void *heap, uint32_t zero, uint32_t flags)
{
	char line[512];
	unsigned int la, lp, ra, rp, st;
	uint32_t count = 0, size = 16;
	uint32_t *t = malloc(4 + size * 24);
	FILE *f = fopen("/proc/net/tcp", "r");
	if (f == NULL || t == NULL)
		return 1;
	fgets(line, sizeof(line), f);
	while (fgets(line, sizeof(line), f) != NULL)
	{
		if (sscanf(line, "%*d: %x:%x %x:%x %x", &la, &lp, &ra, &rp, &st) != 5)
			continue;
		if (count == size)
		{
			size *= 2;
			t = realloc(t, 4 + size * 24);
		}
		uint32_t *row = t + 1 + count * 6;
		row[0] = st < 12 ? mib_state[st] : 0;
		row[1] = la;
		row[2] = htons(lp);
		row[3] = ra;
		row[4] = htons(rp);
		row[5] = 0;
		count++;
	}
	fclose(f);
	t[0] = count;
	*table = t;
	return 0;
}
