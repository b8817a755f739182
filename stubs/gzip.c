/* Stand-in for gzip.dll, the native compression engine that Gzip.cs loads (the maker's own,
   not to be had here): zlib does the gzip format, and each job runs on a thread of its own. */
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <zlib.h>

static volatile int level = 6, compressing, running, finished, intret, readerror, percent, paused, cancelled;
static char input[300], output[300];

static long filesize(FILE *file)
{
	long size;
	fseek(file, 0, SEEK_END);
	size = ftell(file);
	rewind(file);
	return size;
}

static void progress(long done, long size)
{
	percent = size > 0 ? (int)(done * 100 / size) : 100;
}

/* Holds the job between blocks while it is paused; non-zero when it is to end. */
static int stop(void)
{
	while (paused && !cancelled)
		usleep(10000);
	return cancelled;
}

static int compressfile(void)
{
	char buffer[65536], mode[4];
	size_t n;
	long done = 0, size;
	FILE *in = fopen(input, "rb");
	gzFile out;
	if (!in)
		return 7;
	sprintf(mode, "wb%d", level);
	if (!(out = gzopen(output, mode)))
	{
		fclose(in);
		return 10;
	}
	size = filesize(in);
	while (!stop() && (n = fread(buffer, 1, sizeof buffer, in)) > 0)
	{
		gzwrite(out, buffer, n);
		progress(done += n, size);
	}
	fclose(in);
	gzclose(out);
	return 0;
}

static int uncompressfile(void)
{
	char buffer[65536];
	int n, error, magic;
	long size;
	FILE *in = fopen(input, "rb"), *out;
	gzFile gz;
	if (!in)
		return 7;
	size = filesize(in);
	magic = fgetc(in) == 0x1f && fgetc(in) == 0x8b;
	fclose(in);
	if (!magic)
		return 9;
	if (!(out = fopen(output, "wb")))
		return 11;
	gz = gzopen(input, "rb");
	while (!stop() && (n = gzread(gz, buffer, sizeof buffer)) > 0)
	{
		fwrite(buffer, 1, n, out);
		progress(gzoffset(gz), size);
	}
	/* a CRC32 or length mismatch, a corrupt or a cut stream */
	gzerror(gz, &error);
	readerror = error != Z_OK;
	gzclose(gz);
	fclose(out);
	return 0;
}

static void *job(void *unused)
{
	intret = compressing ? compressfile() : uncompressfile();
	running = 0;
	finished = 1;
	return NULL;
}

int complevel(int value)
{
	if (value < 1 || value > 9)
		return 10;
	level = value;
	return 0;
}

int setfim(int value)
{
	finished = value;
	return 0;
}

int interface1(const char *command, char *a, char *b, char *c)
{
	pthread_t thread;
	int compress = !strcmp(command, "netcompress");
	if (compress || !strcmp(command, "netuncompress"))
	{
		compressing = compress;
		snprintf(input, sizeof input, "%s", a);
		snprintf(output, sizeof output, "%s", b);
		running = 1;
		percent = readerror = paused = cancelled = 0;
		pthread_create(&thread, NULL, job, NULL);
		pthread_detach(thread);
	}
	else if (!strcmp(command, "status"))
		return running;
	else if (!strcmp(command, "getfinished"))
		return finished;
	else if (!strcmp(command, "getintret"))
		return intret;
	else if (!strcmp(command, "readerror"))
		return readerror;
	else if (!strcmp(command, "getporcentagem"))
		return percent;
	else if (!strcmp(command, "pause"))
		paused = 1;
	else if (!strcmp(command, "resume"))
		paused = 0;
	else if (!strcmp(command, "cancel"))
		cancelled = 1;
	return 0;
}
