/* Substituto do driver do adaptador USB serial: biblioteca para LD_PRELOAD. Um pseudo-terminal
 * não tem linhas de modem, e o SerialPort do Mono desiste no Open (TIOCMGET/TIOCMSET para DTR e
 * RTS dão ENOTTY). Quando a chamada real falha com ENOTTY, estas duas respondem com o estado
 * guardado aqui, por descritor.
 * O build de stubs/Pedal o compila: bin/.../ttyshim.so. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines[1024];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, request, arg);
    if (r == -1 && errno == ENOTTY && fd >= 0 && fd < 1024 && (request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET) *(int *)arg = lines[fd];
        else lines[fd] = *(int *)arg;
        return 0;
    }
    return r;
}
