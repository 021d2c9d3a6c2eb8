/* Stand-in for the Windows strong-name check that AuthenticationHelper calls (mscoree
 * StrongNameSignatureVerificationEx): it hands the check on to Mono's `sn -q -vf FILE`, which verifies
 * the file's strong-name signature against the public key in its metadata. Built into libmscoree.so. */
#include <fcntl.h>
#include <spawn.h>
#include <stdint.h>
#include <sys/wait.h>

extern char **environ;

int StrongNameSignatureVerificationEx(const uint16_t *path, int force, int *verified)
{
    char file[4096], *argv[] = { "sn", "-q", force ? "-vf" : "-v", file, 0 };
    size_t n = 0;
    int status;
    pid_t pid;
    posix_spawn_file_actions_t quiet;

    /* UTF-16 path to UTF-8 */
    for (; *path && n + 4 < sizeof file; path++) {
        unsigned c = *path;
        if (c < 0x80) {
            file[n++] = (char)c;
        } else if (c < 0x800) {
            file[n++] = (char)(0xC0 | c >> 6);
            file[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            file[n++] = (char)(0xE0 | c >> 12);
            file[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            file[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    file[n] = 0;

    posix_spawn_file_actions_init(&quiet);
    posix_spawn_file_actions_addopen(&quiet, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_addopen(&quiet, 2, "/dev/null", O_WRONLY, 0);
    *verified = posix_spawnp(&pid, "sn", &quiet, 0, argv, environ) == 0 && waitpid(pid, &status, 0) == pid
        && WIFEXITED(status) && WEXITSTATUS(status) == 0;
    posix_spawn_file_actions_destroy(&quiet);
    return *verified;
}
