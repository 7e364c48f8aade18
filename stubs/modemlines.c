/*
 * Stand-in for a serial adapter's modem lines (RTS, DTR, CTS, ...) on a pseudo-terminal.
 * Mono's SerialPort sets and reads them with TIOCMGET/TIOCMSET, which a pty refuses with ENOTTY.
 * Preloaded (LD_PRELOAD) into the mono process that runs the program, it lets those calls
 * succeed where the real call failed with ENOTTY, and keeps the lines' state as an adapter would.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modemLines;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*realIoctl)(int, unsigned long, ...);
	va_list args;
	va_start(args, request);
	int *arg = va_arg(args, int *);
	va_end(args);

	if (!realIoctl)
		realIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	int result = realIoctl(fd, request, arg);
	if (result != -1 || errno != ENOTTY)
		return result;

	switch (request) {
	case TIOCMGET: *arg = modemLines; return 0;
	case TIOCMSET: modemLines = *arg; return 0;
	case TIOCMBIS: modemLines |= *arg; return 0;
	case TIOCMBIC: modemLines &= ~*arg; return 0;
	}
	return result;
}
