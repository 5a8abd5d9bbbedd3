/* Stand-in for a USB serial adapter's modem lines on a pseudo-terminal, loaded with LD_PRELOAD.
 * A pseudo-terminal refuses TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC (ENOTTY), so raising DTR and RTS
 * on open fails; when the real ioctl refuses them, the lines are kept here per descriptor, as an
 * adapter would keep them. Every other call goes to the real ioctl.
 *   gcc -shared -fPIC -O2 -o libmodemlines.so modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

#define MAX_FD 4096

static int lines[MAX_FD];
static int (*real_ioctl)(int, unsigned long, ...);

int ioctl(int fd, unsigned long request, ...)
{
	va_list ap;
	va_start(ap, request);
	void *arg = va_arg(ap, void *);
	va_end(ap);

	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

	int r = real_ioctl(fd, request, arg);
	if (r == 0 || (errno != ENOTTY && errno != EINVAL) || fd < 0 || fd >= MAX_FD)
		return r;

	int *bits = arg;
	switch (request)
	{
	case TIOCMGET:
		*bits = lines[fd];
		break;
	case TIOCMSET:
		lines[fd] = *bits;
		break;
	case TIOCMBIS:
		lines[fd] |= *bits;
		break;
	case TIOCMBIC:
		lines[fd] &= ~*bits;
		break;
	default:
		return r;
	}
	return 0;
}
