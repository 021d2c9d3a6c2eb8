/* Stand-in for the two Windows sign-in calls that ImpersonationHelper makes (advapi32 LogonUser,
 * kernel32 CloseHandle); Windows sign-in is not rebuilt. LogonUser accepts an existing local account
 * and hands back its uid as the token (Mono's WindowsIdentity takes a uid there); it refuses an
 * unknown account. The password is not checked. Built into libadvapi32.so and libkernel32.so. */
#include <errno.h>
#include <pwd.h>
#include <stdint.h>

int LogonUser(const char *user, const char *domain, const char *password,
              unsigned int logonType, unsigned int logonProvider, intptr_t *token)
{
    struct passwd *account = user ? getpwnam(user) : 0;
    (void)domain; (void)password; (void)logonType; (void)logonProvider;
    if (!account) {
        errno = 1326; /* ERROR_LOGON_FAILURE */
        return 0;
    }
    *token = (intptr_t)account->pw_uid;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    (void)handle;
    return 1;
}
