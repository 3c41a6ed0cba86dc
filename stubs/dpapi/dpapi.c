/* Stand-in for three Windows functions that CredentialStore calls: crypt32.dll's CryptProtectData
   and CryptUnprotectData, and kernel32.dll's LocalFree. Built with gcc into libcrypt32.dll.so and
   libkernel32.dll.so, the names .NET probes for on Linux. It is not DPAPI: the data is scrambled
   with a key stream drawn from the entropy blob and the current user's id, behind a check value,
   so that other entropy, another user or damaged data is refused. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { int cbData; unsigned char *pbData; } DATA_BLOB;

static uint64_t mix(uint64_t h, const unsigned char *p, size_t n)
{
    for (size_t i = 0; i < n; i++) h = (h ^ p[i]) * 1099511628211ULL;   /* FNV-1a */
    return h;
}

static uint64_t seed(const DATA_BLOB *entropy)
{
    uid_t uid = getuid();
    uint64_t h = mix(14695981039346656037ULL, (const unsigned char *)&uid, sizeof uid);
    return entropy && entropy->pbData ? mix(h, entropy->pbData, (size_t)entropy->cbData) : h;
}

static void scramble(unsigned char *p, size_t n, uint64_t s)
{
    for (size_t i = 0; i < n; i++) {
        s ^= s << 13; s ^= s >> 7; s ^= s << 17;   /* xorshift64 */
        p[i] ^= (unsigned char)(s >> 32);
    }
}

int CryptProtectData(DATA_BLOB *in, void *descr, DATA_BLOB *entropy, void *reserved, void *prompt, int flags, DATA_BLOB *out)
{
    if (!in || !out || in->cbData < 0) return 0;
    size_t n = (size_t)in->cbData;
    uint64_t s = seed(entropy), check = mix(s, in->pbData, n);
    unsigned char *buf = malloc(8 + n);
    if (!buf) return 0;
    memcpy(buf, &check, 8);
    memcpy(buf + 8, in->pbData, n);
    scramble(buf + 8, n, s);
    out->cbData = (int)(8 + n);
    out->pbData = buf;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void *descr, DATA_BLOB *entropy, void *reserved, void *prompt, int flags, DATA_BLOB *out)
{
    if (!in || !out || in->cbData < 8) return 0;
    size_t n = (size_t)in->cbData - 8;
    uint64_t s = seed(entropy), check;
    unsigned char *buf = malloc(n ? n : 1);
    if (!buf) return 0;
    memcpy(&check, in->pbData, 8);
    memcpy(buf, in->pbData + 8, n);
    scramble(buf, n, s);
    if (mix(s, buf, n) != check) { free(buf); return 0; }
    out->cbData = (int)n;
    out->pbData = buf;
    return 1;
}

void *LocalFree(void *h)
{
    free(h);
    return NULL;
}
