/*
 * Stand-in for the .NET Framework's call through a delegate whose method pointer AsmFunction
 * sets to its copied machine code; Mono has no such pointer. This puts a small bridge in front
 * of the code (which AsmFunction has made executable): Mono calls the bridge with
 * the C convention (arguments on the stack, right to left, removed by the caller), and the
 * bridge calls the code as the .NET Framework x86 JIT calls a delegate's method: the first
 * argument in EDX, the others pushed left to right, the code removing them with its ret N.
 * EBX, ESI and EDI, which the code may change, are kept for the caller. The bridges, 48 bytes
 * each, stay for the life of the process.
 */
#define _GNU_SOURCE
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

#define BRIDGE_SIZE 48

static unsigned char *pool;
static size_t poolUsed;

void *NorveRoDelegateBridge(void *code, int paramNumber)
{
    size_t page = (size_t)sysconf(_SC_PAGESIZE);
    unsigned char *bridge, *b;
    int i;
    if (!pool || poolUsed + BRIDGE_SIZE > page) {
        pool = mmap(NULL, page, PROT_READ | PROT_WRITE | PROT_EXEC, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
        if (pool == MAP_FAILED) {
            pool = NULL;
            return NULL;
        }
        poolUsed = 0;
    }
    b = bridge = pool + poolUsed;
    poolUsed += BRIDGE_SIZE;
    *b++ = 0x55;                                  /* push ebp */
    *b++ = 0x89; *b++ = 0xE5;                     /* mov ebp, esp */
    *b++ = 0x53; *b++ = 0x56; *b++ = 0x57;        /* push ebx; push esi; push edi */
    for (i = 2; i <= paramNumber; i++) {
        *b++ = 0xFF; *b++ = 0x75;                 /* push dword [ebp+4+4*i]: argument i */
        *b++ = (unsigned char)(4 + 4 * i);
    }
    if (paramNumber > 0) {
        *b++ = 0x8B; *b++ = 0x55; *b++ = 0x08;    /* mov edx, [ebp+8]: argument 1 */
    }
    *b++ = 0xB8;                                  /* mov eax, code */
    memcpy(b, &code, 4);
    b += 4;
    *b++ = 0xFF; *b++ = 0xD0;                     /* call eax */
    *b++ = 0x5F; *b++ = 0x5E; *b++ = 0x5B;        /* pop edi; pop esi; pop ebx */
    *b++ = 0x5D;                                  /* pop ebp */
    *b++ = 0xC3;                                  /* ret */
    return bridge;
}
