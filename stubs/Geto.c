/* Stand-in for the management client (관리프로그램) Geto, not the real client: at start it copies
   Images/Fire.jpg beside its own executable (else ../Images/Fire.jpg) to shown.jpg beside itself,
   which is the background the real client would show, then runs until it is ended. */
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(void) {
    char exe[PATH_MAX] = {0}, path[PATH_MAX + 32], buffer[65536];
    if (readlink("/proc/self/exe", exe, sizeof exe - 1) < 0) return 1;
    char *folder = dirname(exe);
    snprintf(path, sizeof path, "%s/Images/Fire.jpg", folder);
    FILE *in = fopen(path, "rb");
    if (!in) { snprintf(path, sizeof path, "%s/../Images/Fire.jpg", folder); in = fopen(path, "rb"); }
    if (in) {
        snprintf(path, sizeof path, "%s/shown.jpg", folder);
        FILE *out = fopen(path, "wb");
        size_t n;
        while (out && (n = fread(buffer, 1, sizeof buffer, in)) > 0) fwrite(buffer, 1, n, out);
        if (out) fclose(out);
        fclose(in);
    }
    for (;;) pause();
}
