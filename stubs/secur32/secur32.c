/*
 * STAND-IN for TranslateName from the Windows secur32 library, which does not exist here.
 * It turns a SAM-compatible name (format 2, DOMAIN\user) into a user principal name
 * (format 8, user@DOMAIN), which is how a Windows login maps to an Access Manager user.
 */
#include <stdio.h>
#include <string.h>

int TranslateName(const char *in, int informat, int outformat, char *out, int *size)
{
	const char *slash = in ? strchr(in, '\\') : NULL;
	int needed;
	if (informat != 2 || outformat != 8 || !slash || slash == in || !slash[1])
		return 0;
	needed = (int)strlen(in) + 1;
	if (!out || *size < needed) {
		*size = needed;
		return 0;
	}
	snprintf(out, *size, "%s@%.*s", slash + 1, (int)(slash - in), in);
	*size = needed;
	return 1;
}
