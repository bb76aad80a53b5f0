/* Stand-in for credui.dll (the Windows credential prompt) under Mono, for
 * OwnerSecurityService.VerifyWindowsCredentialsInteractive. The "person at the prompt" is the
 * tester's lab file $CALVENIA_LAB_DATA/credui-answer.json:
 *   {"cancel": true}                      -> the prompt is cancelled (ERROR_CANCELLED)
 *   {"user": "NAME", "password": "..."}   -> those credentials are typed in; without "user" the
 *                                            current user's tile (CREDUIWIN_ENUMERATE_CURRENT_USER) is used
 * No file -> cancelled. Every prompt (caption, message, answer kind; never the password) is
 * appended to $CALVENIA_LAB_LOG/credui.log. The packed buffer is UTF-16 "user\0password\0"
 * allocated with malloc (Mono's Marshal.FreeCoTaskMem frees it). */
#include "labfile.h"
#include <errno.h>
#include <pwd.h>
#include <unistd.h>

#define ERROR_CANCELLED 1223u
#define ERROR_INSUFFICIENT_BUFFER 122
#define CREDUIWIN_ENUMERATE_CURRENT_USER 0x200u

typedef struct
{
    uint32_t cbSize;
    void *hwndParent;
    const WCHAR *pszMessageText;
    const WCHAR *pszCaptionText;
    void *hbmBanner;
} CREDUI_INFOW;

uint32_t CredUIPromptForWindowsCredentialsW(CREDUI_INFOW *ui, uint32_t authError, uint32_t *authPackage,
    const void *inBuf, uint32_t inSize, void **outBuf, uint32_t *outSize, int32_t *save, uint32_t flags)
{
    (void)authError; (void)inBuf; (void)inSize;
    char caption[512] = "", message[1024] = "", user[256] = "", password[256] = "";
    if (ui) { w_to_utf8(ui->pszCaptionText, caption, sizeof caption); w_to_utf8(ui->pszMessageText, message, sizeof message); }
    *outBuf = NULL;
    *outSize = 0;
    if (save) *save = 0;

    char *answer = lab_read("CALVENIA_LAB_DATA", "credui-answer.json");
    int cancelled = !answer || json_true(answer, "cancel") || !json_str(answer, "password", password, sizeof password);
    if (!cancelled && !json_str(answer, "user", user, sizeof user))
    {
        struct passwd *pw = getpwuid(geteuid());
        const char *me = getenv("USER") ? getenv("USER") : pw ? pw->pw_name : NULL;
        cancelled = !(flags & CREDUIWIN_ENUMERATE_CURRENT_USER) || !me;
        if (me) snprintf(user, sizeof user, "%s", me);
    }
    free(answer);
    lab_log("credui.log", "prompt caption=\"%s\" message=\"%s\" -> %s%s", caption, message,
            cancelled ? "cancelled" : "credentials for ", cancelled ? "" : user);
    if (cancelled) { memset(password, 0, sizeof password); return ERROR_CANCELLED; }

    WCHAR *buf = malloc(2 * sizeof(WCHAR) * 256);
    if (!buf) return ENOMEM;
    size_t n = utf8_to_w(user, buf, 256);
    n += utf8_to_w(password, buf + n, 256);
    memset(password, 0, sizeof password);
    *outBuf = buf;
    *outSize = (uint32_t)(n * sizeof(WCHAR));
    if (authPackage) *authPackage = 0;
    return 0;
}

static int copy_out(const WCHAR *s, size_t len, WCHAR *dst, uint32_t *cap)
{
    int fits = dst && *cap > len;
    if (fits) { memcpy(dst, s, len * sizeof(WCHAR)); dst[len] = 0; }
    *cap = (uint32_t)len + 1;
    return fits;
}

int32_t CredUnPackAuthenticationBufferW(uint32_t flags, const void *authBuffer, uint32_t size,
    WCHAR *user, uint32_t *maxUser, WCHAR *domain, uint32_t *maxDomain, WCHAR *password, uint32_t *maxPassword)
{
    (void)flags;
    const WCHAR *w = authBuffer;
    size_t count = w ? size / sizeof(WCHAR) : 0, u = 0, p;
    while (u < count && w[u]) u++;
    for (p = u + 1; p < count && w[p]; p++) { }
    if (p >= count) { errno = EINVAL; return 0; }
    static const WCHAR empty[1] = { 0 };
    int ok = copy_out(w, u, user, maxUser);
    ok &= copy_out(empty, 0, domain, maxDomain);
    ok &= copy_out(w + u + 1, p - u - 1, password, maxPassword);
    if (!ok) errno = ERROR_INSUFFICIENT_BUFFER;
    return ok;
}
