/*
 * Stand-in for the native anti-cheat module x3_x64.xem. It refuses every licence unless a
 * test's own call to x3_allow allows it; x3_ask_user_info and x3_report_hack let a test make
 * the calls that the module makes into the game.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t (*UserInfoFn)(uint32_t iid, void *buffer, uint32_t size, void *ctx);
typedef void (*HackDetectedFn)(uint32_t code, uint32_t wp, const uint16_t *path, void *ctx);
typedef void (*ProbeCompleteFn)(void *cbox, void *rpkt, void *buffer, uint32_t size, void *ctx);

struct Callback
{
	void *fn;
	void *ctx;
};

static int allowed_, entered_;
static struct Callback user_info_, hack_detected_;

void x3_allow(int allow)
{
	allowed_ = allow;
}

uint32_t x3_ask_user_info(uint32_t iid, void *buffer, uint32_t size)
{
	return ((UserInfoFn)user_info_.fn)(iid, buffer, size, user_info_.ctx);
}

void x3_report_hack(uint32_t code, uint32_t wp, const uint16_t *path)
{
	((HackDetectedFn)hack_detected_.fn)(code, wp, path, hack_detected_.ctx);
}

static uint32_t SysEnterW(const uint16_t *license, const uint16_t *path, uint32_t flag)
{
	entered_ = allowed_;
	return allowed_ ? 0 : 0xE0A00010;
}

static uint32_t SysExit(void)
{
	entered_ = 0;
	return 0;
}

/* Answers with the probe's bytes followed by the player's id, without its terminator. */
static uint32_t ProbeEx(const uint8_t *buffer, uint32_t size, ProbeCompleteFn cb, void *ctx)
{
	uint16_t id[81] = {0};
	uint32_t length = 0;
	if (!entered_)
		return 0;
	x3_ask_user_info(1, id, sizeof id);
	while (length < 81 && id[length])
		length++;
	uint8_t *answer = malloc(size + length * 2);
	memcpy(answer, buffer, size);
	memcpy(answer + size, id, length * 2);
	cb(NULL, NULL, answer, size + length * 2, ctx);
	free(answer);
	return 1;
}

/* Command 200 keeps the user-info callback, 201 the hack-detected one. */
static int SendCommandVa(uint32_t type, struct Callback *info)
{
	if (type == 200)
		user_info_ = *info;
	else if (type == 201)
		hack_detected_ = *info;
	else
		return 0;
	return 1;
}

/* Ordinal 1, QueryFunction: the entry point for a function id. */
uint32_t ordinal_1(void **fn, uint32_t fid)
{
	switch (fid)
	{
	case 1: *fn = (void *)SysEnterW; return 0;
	case 2: *fn = (void *)SysExit; return 0;
	case 6: *fn = (void *)ProbeEx; return 0;
	case 26: *fn = (void *)SendCommandVa; return 0;
	}
	return 0xE0A00011;
}
