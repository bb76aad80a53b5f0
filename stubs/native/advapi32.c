/* Stand-in for advapi32.dll's LogonUserW (Windows logon) under Mono, for
 * OwnerSecurityService.VerifyWindowsCredentialsInteractive. The lab's Windows account is the
 * tester's file $CALVENIA_LAB_DATA/windows-account.json:
 *   {"user": "NAME", "salt": "TEXT", "sha256": "hex of SHA-256(salt + password as UTF-8)"}
 * Logon succeeds only for that user (any domain, as for a local account) with a password whose
 * salted hash matches; no file -> every logon fails. Each attempt (user, domain, result; never
 * the password) is appended to $CALVENIA_LAB_LOG/advapi32.log. The token is an opaque non-null
 * handle (Mono's SafeAccessTokenHandle never closes it). */
#include "labfile.h"
#include <errno.h>
#include <strings.h>

#define ERROR_LOGON_FAILURE 1326

static const uint32_t K[64] = {
    0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
    0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
    0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
    0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
    0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
    0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
    0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
    0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2 };

#define ROR(x, n) ((x) >> (n) | (x) << (32 - (n)))

static void sha256_block(uint32_t h[8], const unsigned char *b)
{
    uint32_t w[64], s[8];
    for (int i = 0; i < 16; i++) w[i] = (uint32_t)b[4 * i] << 24 | b[4 * i + 1] << 16 | b[4 * i + 2] << 8 | b[4 * i + 3];
    for (int i = 16; i < 64; i++)
        w[i] = w[i - 16] + (ROR(w[i - 15], 7) ^ ROR(w[i - 15], 18) ^ w[i - 15] >> 3) + w[i - 7]
             + (ROR(w[i - 2], 17) ^ ROR(w[i - 2], 19) ^ w[i - 2] >> 10);
    memcpy(s, h, sizeof s);
    for (int i = 0; i < 64; i++)
    {
        uint32_t t1 = s[7] + (ROR(s[4], 6) ^ ROR(s[4], 11) ^ ROR(s[4], 25)) + ((s[4] & s[5]) ^ (~s[4] & s[6])) + K[i] + w[i];
        uint32_t t2 = (ROR(s[0], 2) ^ ROR(s[0], 13) ^ ROR(s[0], 22)) + ((s[0] & s[1]) ^ (s[0] & s[2]) ^ (s[1] & s[2]));
        memmove(s + 1, s, 7 * sizeof *s);
        s[4] += t1;
        s[0] = t1 + t2;
    }
    for (int i = 0; i < 8; i++) h[i] += s[i];
}

static void sha256_hex(const unsigned char *msg, size_t len, char hex[65])
{
    uint32_t h[8] = { 0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19 };
    unsigned char tail[128] = { 0 };
    size_t full = len / 64 * 64, rest = len - full, tlen = rest < 56 ? 64 : 128;
    for (size_t i = 0; i < full; i += 64) sha256_block(h, msg + i);
    memcpy(tail, msg + full, rest);
    tail[rest] = 0x80;
    for (int i = 0; i < 8; i++) tail[tlen - 1 - i] = (unsigned char)((uint64_t)len * 8 >> 8 * i);
    for (size_t i = 0; i < tlen; i += 64) sha256_block(h, tail + i);
    for (int i = 0; i < 8; i++) sprintf(hex + 8 * i, "%08x", h[i]);
}

static int token_marker;

int32_t LogonUserW(const WCHAR *user, const WCHAR *domain, const WCHAR *password, uint32_t type, uint32_t provider, void **token)
{
    char u[256], d[256], pw[512], acct[256] = "", salt[256] = "", want[80] = "", got[65], salted[768];
    w_to_utf8(user, u, sizeof u);
    w_to_utf8(domain, d, sizeof d);
    w_to_utf8(password, pw, sizeof pw);
    *token = NULL;

    char *account = lab_read("CALVENIA_LAB_DATA", "windows-account.json");
    int ok = account && json_str(account, "user", acct, sizeof acct) && json_str(account, "salt", salt, sizeof salt)
          && json_str(account, "sha256", want, sizeof want) && strcasecmp(acct, u) == 0;
    free(account);
    if (ok)
    {
        int n = snprintf(salted, sizeof salted, "%s%s", salt, pw);
        sha256_hex((const unsigned char *)salted, (size_t)n, got);
        ok = n < (int)sizeof salted && strcasecmp(got, want) == 0;
        memset(salted, 0, sizeof salted);
    }
    memset(pw, 0, sizeof pw);
    lab_log("advapi32.log", "LogonUserW user=\"%s\" domain=\"%s\" type=%u provider=%u -> %s", u, d, type, provider, ok ? "ok" : "logon failure");
    if (!ok) { errno = ERROR_LOGON_FAILURE; return 0; }
    *token = &token_marker;
    return 1;
}
