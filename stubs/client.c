/* Stand-in for the DORTETO game client and the Hunt Analyzer (host programs, not part of the
   launcher), installed under both names. Appends its process id, working folder and command line
   to stand-in.log in its own folder, then keeps running for a while, like a game. */
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char self[PATH_MAX] = "", cwd[PATH_MAX] = "?", log[PATH_MAX + 16];
    if (readlink("/proc/self/exe", self, sizeof self - 1) < 0) strncpy(self, argv[0], sizeof self - 1);
    snprintf(log, sizeof log, "%s/stand-in.log", dirname(self));
    FILE *f = fopen(log, "a");
    if (!f) return 1;
    if (!getcwd(cwd, sizeof cwd)) strcpy(cwd, "?");
    fprintf(f, "pid %d in %s:", (int)getpid(), cwd);
    for (int i = 0; i < argc; i++) fprintf(f, " %s", argv[i]);
    fputc('\n', f);
    fclose(f);
    sleep(300);
    return 0;
}
