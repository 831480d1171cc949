/*
 * Stand-in lesson program, native part (Linux only). renraNor tracks the lesson program by its
 * process name, and Mono names every managed process "mono-sgen". So on Linux this launcher is
 * LessonProgram.exe: it runs the managed window, LessonProgramWindow.exe, under mono as its child
 * and ends with it; killing the launcher kills the window too (PR_SET_PDEATHSIG).
 */
#include <limits.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/prctl.h>
#include <sys/wait.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char folder[PATH_MAX];
    char window[PATH_MAX + 32];
    ssize_t length = readlink("/proc/self/exe", folder, sizeof folder - 1);
    if (length < 0)
        return 127;
    folder[length] = '\0';
    *strrchr(folder, '/') = '\0';
    snprintf(window, sizeof window, "%s/LessonProgramWindow.exe", folder);

    pid_t child = fork();
    if (child == 0)
    {
        prctl(PR_SET_PDEATHSIG, SIGKILL);
        char **args = calloc(argc + 2, sizeof *args);
        args[0] = "mono";
        args[1] = window;
        for (int i = 1; i < argc; i++)
            args[i + 1] = argv[i];
        execvp("mono", args);
        _exit(127);
    }

    int status = 0;
    waitpid(child, &status, 0);
    return WIFEXITED(status) ? WEXITSTATUS(status) : 1;
}
